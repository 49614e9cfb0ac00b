using System.Windows.Controls;
using BrabeLia.Scope.ScopeApp.Helpers;
using BrabeLia.Scope.ScopeApp.Modules.Watch.ViewModels;
using GalaSoft.MvvmLight.Command;

namespace BrabeLia.Scope.ScopeApp.Modules.Watch.Views
{
    /// <summary>
    /// The watch tab. Its DataContext is the WatchViewModel, set by the main window.
    /// </summary>
    public partial class WatchView : UserControl
    {
        public WatchView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The commands' CanExecute depends on the selection (and, for the format commands, on the
        /// chosen variables), but MvvmLight's RelayCommand does not follow CommandManager, so the
        /// buttons are told here. SelectionChanged also bubbles up from the cells' combo boxes,
        /// which is wanted: a new variable can change what the format commands accept.
        /// </summary>
        private void channelGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var viewModel = this.DataContext as WatchViewModel;
            if (viewModel != null)
            {
                viewModel.RaiseCanExecuteChangedCommand.Execute(null);
            }

            (DataGridIListCommands.SwapUpMultiCommand as RelayCommand<DataGrid>)?.RaiseCanExecuteChanged();
            (DataGridIListCommands.SwapDownMultiCommand as RelayCommand<DataGrid>)?.RaiseCanExecuteChanged();
        }
    }
}
