/*
 * Initializes MVVM Light's DispatcherHelper in the static constructor, before any App instance
 * exists.
 */
using System.Windows;
using GalaSoft.MvvmLight.Threading;

namespace ScopeApp {
    public class App : Application {
        static App() {
            DispatcherHelper.Initialize();
        }
    }
}
