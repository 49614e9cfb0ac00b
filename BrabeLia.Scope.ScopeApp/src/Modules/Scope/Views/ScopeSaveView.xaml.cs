using System.Windows.Controls;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Views
{
    /// <summary>
    /// ScopeSaveView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ScopeSaveView : UserControl
    {
        public ScopeSaveView()
        {
            // Builds the elements declared in ScopeSaveView.xaml before any use.
            InitializeComponent();
        }
    }
}
