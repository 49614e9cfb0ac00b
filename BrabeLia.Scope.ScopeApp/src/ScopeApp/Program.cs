using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using BrabeLia.Scope.ScopeApp.Common.Models;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models;
using CommonServiceLocator;

namespace ScopeApp {
    /// <summary>
    /// The start: the user settings first, since the host opens the project they remember, then
    /// MEF over the program and the module DLLs beside it, then the window.
    /// </summary>
    public static class Program {
        [STAThread]
        public static void Main() {
            UserAppSettings.ModuleSettingsTypes = new[] { typeof(ScopeUserAppSettings) };
            UserAppSettings.LoadCurrent();

            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            var catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(Program).Assembly),
                new DirectoryCatalog(folder, "BrabeLia.Scope.ScopeApp.Modules.*.dll"));
            using (var container = new CompositionContainer(catalog)) {
                ServiceLocator.SetLocatorProvider(() => new MefServiceLocator(container));
                new App().Run(new MainWindow());
            }
        }
    }
}
