/*
 * Keeps one scope box connection together with the current project settings, and is exported
 * through MEF both as itself and as IScopeAppHost. Starting a new project, opening one or loading
 * variables first closes the box, then replaces or changes the settings and raises ProjectChanged.
 * OpenScopeBox opens the device, applies the configured base clock, reads scope and CPU info, and
 * only after all of that marks the host connected. IsConnected raises Connected or Disconnected
 * only when its value changes, and disposing releases the ScopeBox.
 */
using System;
using System.ComponentModel.Composition;
using BrabeLia.Scope.Devices.ScopeBox;
using BrabeLia.Scope.ScopeApp.Common.Models;

namespace BrabeLia.Scope.ScopeApp.Models
{
    [Export, Export(typeof(IScopeAppHost))]
    internal class ScopeAppHost : IScopeAppHost, IDisposable
    {
        #region ScopeBox, ScopeInfo 

        public ScopeBox ScopeBox { get; private set; }
        public CpuInfo CpuInfo { get; private set; }
        public ScopeInfo ScopeInfo { get; private set; }

        public int? ActualScopeBaseClock { get; private set; }

        private bool isConnected;

        public bool IsConnected
        {
            get
            {
                // Each read checks the box, so a box that was closed without going through this
                // host flips the flag to false and raises Disconnected on the next read.
                if (!ScopeBox.IsOpen)
                {
                    IsConnected = false;
                }
                return isConnected;
            }

            private set
            {
                // Events fire only on a real change, so calling CloseScopeBox again while
                // disconnected raises nothing.
                if (isConnected != value)
                {
                    isConnected = value;

                    if (value)
                        OnConnected(EventArgs.Empty);
                    else
                        OnDisconnected(EventArgs.Empty);
                }
            }
        }

        public event EventHandler Connected;

        protected virtual void OnConnected(EventArgs e)
        {
            EventHandler handler = Connected;
            handler?.Invoke(this, e);
        }

        public event EventHandler Disconnected;

        protected virtual void OnDisconnected(EventArgs e)
        {
            EventHandler handler = Disconnected;
            handler?.Invoke(this, e);
        }

        #endregion ScopeBox, ScopeInfo 

        #region Variablen, Signale,... 

        /// <summary>
        /// Always reads through the current ProjectSettings, so after a project is replaced it
        /// reflects the new project.
        /// </summary>
        public CommonSettings CommonSettings => ProjectSettings.Common;
        public ProjectSettings ProjectSettings { get; private set; }

        ISettingsAccessor IScopeAppHost.ProjectSettings => ProjectSettings;

        public event EventHandler ProjectChanged;

        protected virtual void OnProjectChanged(EventArgs e)
        {
            EventHandler handler = ProjectChanged;
            handler?.Invoke(this, e);
        }

        #endregion Variablen, Signale,... 

        #region Ctor, Dispose, IDisposable

        public ScopeAppHost()
        {
            // Starts from the project file remembered in the user settings, or defaults if it
            // can't be loaded.
            ProjectSettings = ProjectSettings.LoadOrDefault(UserAppSettings.Current.ProjectFile);
            ScopeBox = new ScopeBox();
            CpuInfo = new CpuInfo();
            ScopeInfo = new ScopeInfo();
        }

        ~ScopeAppHost()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed { get; private set; }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless; the finalizer passes false, so the ScopeBox
            // is touched only on explicit disposal.
            if (IsDisposed) return;
            if (disposing)
            {
                ScopeBox.Dispose();
            }
            IsDisposed = true;
        }

        #endregion Ctor, Dispose, IDisposable

        public void NewProject()
        {
            CloseScopeBox();

            ProjectSettings = new ProjectSettings();
            UserAppSettings.Current.ProjectFile = "";

            OnProjectChanged(EventArgs.Empty);
        }

        public void OpenProject(string path)
        {
            CloseScopeBox();
            
            ProjectSettings = ProjectSettings.Load(path);
            UserAppSettings.Current.ProjectFile = path;

            OnProjectChanged(EventArgs.Empty);
        }

        public void SaveProject()
        {
            // Saves to the remembered project file path.
            SaveProject(UserAppSettings.Current.ProjectFile);
        }

        public void SaveProject(string path)
        {
            ProjectSettings.Save(path, ProjectSettings);
            UserAppSettings.Current.ProjectFile = path;
            // Persisting the user settings makes the next start load this file in the constructor.
            UserAppSettings.SaveCurrent();
        }

        public void LoadVariables(string path)
        {
            CloseScopeBox();

            ProjectSettings.LoadVariables(path);

            OnProjectChanged(EventArgs.Empty);
        }

        public void OpenScopeBox()
        {
            ScopeBox.Open();

            try
            {
                // Cleared first, so it stays null if setting or reading the clock is rejected.
                ActualScopeBaseClock = null;

                try
                {
                    // Festlegen der Basisfrequenz
                    ScopeBox.ActivateScope();
                    ScopeBox.SetScopeBaseClock(ProjectSettings.Common.Communication.ScopeBaseClock);
                    ActualScopeBaseClock = ScopeBox.GetScopeBaseClock();
                }
                catch (ScopeBoxNakException ex)
                {
                    // A NAK with error code 7 is tolerated: opening continues with
                    // ActualScopeBaseClock left null, while any other code aborts the open.
                    if (ex.ErrorCode != 7)
                        throw;
                }

                // Scope-Info ermitteln
                ScopeInfo = ScopeBox.GetScopeInfo();
                CpuInfo = ScopeBox.GetCpuInfo();
            }
            catch
            {
                // An open that fails closes the box again, so it is not left open while the host
                // reports disconnected.
                ScopeBox.Close();
                throw;
            }
            // Reached only after the clock setup and both info reads have succeeded.
            IsConnected = true;
        }

        public void CloseScopeBox()
        {
            ScopeBox.Close();
            // Raises Disconnected only if the host was connected before.
            IsConnected = false;
        }
    }
}
