using System.Windows.Controls;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Views
{
    /// <summary>
    /// The scope tab. Its DataContext is the ScopeViewModel, set by the main window.
    /// </summary>
    public partial class ScopeView : UserControl
    {
        public ScopeView()
        {
            InitializeComponent();
        }
    }
}
