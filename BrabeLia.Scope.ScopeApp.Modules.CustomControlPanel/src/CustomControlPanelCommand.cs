using BrabeLia.Scope.ScopeApp.Common.Models;
using BrabeLia.Scope.ScopeApp.Modules.CustomControlPanel.ViewModels;
using Microsoft.Win32;
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Windows;
using System.Windows.Markup;

namespace BrabeLia.Scope.ScopeApp.Modules.CustomControlPanel
{
    /// <summary>
    /// Tools menu command: opens a panel XAML file in a window whose DataContext is a new
    /// <see cref="CustomControlPanelViewModel"/>, so the panel binds to target variables by name.
    /// </summary>
    [Export(typeof(IPluginCommand))]
    public class CustomControlPanelCommand : IPluginCommand
    {
        [Import]
        public IScopeAppHost Host { get; set; }

        public string Name => "Custom control panel...";

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            var dialog = new OpenFileDialog { Title = "Open Custom Control Panel", Filter = "Panel XAML|*.xaml|All types|*.*" };
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                object panel;
                using (var stream = File.OpenRead(dialog.FileName))
                {
                    panel = XamlReader.Load(stream);
                }

                var viewModel = new CustomControlPanelViewModel(Host);
                var window = new Window
                {
                    Title = Path.GetFileNameWithoutExtension(dialog.FileName),
                    Content = panel,
                    DataContext = viewModel,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    // Owned by the main window, so the panel and its timers close with it.
                    Owner = Application.Current.MainWindow,
                };
                window.Closed += (s, e) => viewModel.Dispose();
                window.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
