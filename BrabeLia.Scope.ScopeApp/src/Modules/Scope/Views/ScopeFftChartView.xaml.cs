using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Views
{
    /// <summary>
    /// Interaction logic for ScopeFftChartView.xaml
    /// </summary>
    public partial class ScopeFftChartView : UserControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ScopeFftChartView()
        {
            // Builds the chart elements declared in ScopeFftChartView.xaml; named elements exist
            // only after this.
            InitializeComponent();
        }
    }
}
