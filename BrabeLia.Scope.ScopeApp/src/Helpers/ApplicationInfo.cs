using System.Reflection;

namespace BrabeLia.Scope.ScopeApp.Helpers
{
    /// <summary>
    /// Facts of the program's own assembly, which the default settings files are placed beside.
    /// </summary>
    public static class ApplicationInfo
    {
        private static readonly Assembly assembly = typeof(ApplicationInfo).Assembly;

        public static string Location => assembly.Location;

        public static string Product => assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
    }
}
