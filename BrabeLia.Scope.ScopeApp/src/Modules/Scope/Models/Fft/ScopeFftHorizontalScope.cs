namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models.Fft
{
    public enum ScopeFftHorizontalScope
    {
        /// <summary>
        /// The whole record.
        /// </summary>
        All = 0,
        /// <summary>
        /// The part of the record that the zoom chart shows.
        /// </summary>
        Zoom = 1,
        /// <summary>
        /// The part of the record between the X cursors.
        /// </summary>
        CursorX = 2
    }
}
