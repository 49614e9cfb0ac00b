namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models
{
    /// <summary>
    /// State of a capture run, shown in the chart's top text.
    /// </summary>
    public enum ScopeRunStatus
    {
        Stop,
        Configuring,
        PreTrigger,
        WaitingTrigger,
        PostTrigger,
        Error,
        Transferring,
    }
}
