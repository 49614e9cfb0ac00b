using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Views
{
    /// <summary>
    /// Interaction logic for ScopeFftControlView.xaml
    /// </summary>
    public partial class ScopeFftControlView : UserControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ScopeFftControlView()
        {
            // Builds the control elements declared in ScopeFftControlView.xaml; named elements and
            // bindings exist only after this.
            InitializeComponent();
        }
    }
}
