using System.Windows.Input;

namespace BrabeLia.Scope.ScopeApp.Common.Models
{
    /// <summary>
    /// A module's command, exported through MEF and shown by its name in the Tools menu.
    /// </summary>
    public interface IPluginCommand : ICommand
    {
        string Name { get; }
    }
}
