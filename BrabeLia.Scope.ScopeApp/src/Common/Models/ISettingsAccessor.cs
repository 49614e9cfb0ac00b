namespace BrabeLia.Scope.ScopeApp.Common.Models
{
    /// <summary>
    /// Gives a module its own section of a settings file, found by the section's type.
    /// </summary>
    public interface ISettingsAccessor
    {
        /// <summary>
        /// Returns the section of type T, or null when there is none.
        /// </summary>
        T GetSettings<T>() where T : class;

        /// <summary>
        /// Stores the section of type T, replacing the one held before.
        /// </summary>
        void SetSettings<T>(T settings) where T : class;
    }
}
