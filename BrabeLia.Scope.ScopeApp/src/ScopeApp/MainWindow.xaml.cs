using System.ComponentModel;
using System.Windows;
using BrabeLia.Scope.ScopeApp.ViewModels;

namespace ScopeApp
{
    /// <summary>
    /// The main window. Its view model is created here, after Program has set up the service
    /// locator, and is closed (saved and disposed) when the window closes.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel viewModel;

        public MainWindow()
        {
            InitializeComponent();

            this.viewModel = new MainWindowViewModel();
            this.DataContext = this.viewModel;

            this.Closing += this.MainWindow_Closing;
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // A failed save cancels the closing, so the project is not lost.
            this.viewModel.CloseCommand.Execute(e);
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Closing runs CloseCommand.
            this.Close();
        }
    }
}
