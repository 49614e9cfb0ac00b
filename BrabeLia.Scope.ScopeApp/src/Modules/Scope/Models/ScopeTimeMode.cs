namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models
{
    /// <summary>
    /// Buffer captures a triggered record in the box; Realtime reads one sample per period.
    /// </summary>
    public enum ScopeTimeMode
    {
        Buffer,
        Realtime,
    }
}
