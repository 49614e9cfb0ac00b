namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models.Fft
{
    public enum ScopeFftHorizontalScope
    {
        /// <summary>
        /// Span between 0 Hz and max frequency.
        /// </summary>
        All = 0,
        /// <summary>
        /// Span limited to the zoomed region of the spectrum view; value 1 sits between All and
        /// CursorX.
        /// </summary>
        Zoom = 1,
        /// <summary>
        /// Span between start and end frequency cursor.
        /// </summary>
        CursorX = 2
    }
}
