/*
 * Drives the main window: it gets the shared ScopeAppHost, builds the watch and scope view models
 * on it, and keeps the scope box connection in step with PortName through a timer that checks the
 * variable info file and then opens, reopens or closes the box every second. The project, variable
 * and port commands stop that timer while they change the host and start it again in a finally
 * block, so no new tick is scheduled during such a change. Host events update Status and the
 * variable list. Disposing shuts the timer down first, then the child view models and the host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using GalaSoft.MvvmLight;
using BrabeLia.Scope.ScopeApp.Models;
using BrabeLia.Scope.ScopeApp.Modules.Watch.ViewModels;
using BrabeLia.Scope.ScopeApp.Modules.Scope.ViewModels;
using GalaSoft.MvvmLight.Command;
using CommonServiceLocator;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using BrabeLia.Scope.ScopeApp.Common.Models;
using System.Collections.ObjectModel;
using BrabeLia.Scope.Devices.ScopeBox;

namespace BrabeLia.Scope.ScopeApp.ViewModels
{
    /// <summary>
    /// MainWindow の ViewModel です。
    /// </summary>
    public class MainWindowViewModel : ViewModelBase,
        System.IDisposable
    {
        //==========================================================
        #region Constructors

        /// <summary>
        /// ViewModel の新しいインスタンスを初期化します。
        /// </summary>
        public MainWindowViewModel()
        {
            // Created disarmed (both times Infinite) so no tick can reach the host before it is
            // assigned; later calls arm it.
            this.connectTimer = new Timer(this.AutoConnect, null, Timeout.Infinite, Timeout.Infinite);

            // In the designer a fresh host is built instead of asking the service locator, and
            // ToolCommands stays null.
            if (IsInDesignModeStatic)
            {
                // ホストを生成
                this.host = new ScopeAppHost();
            }
            else
            {
                // ホストを取得
                this.host = ServiceLocator.Current.GetInstance<ScopeAppHost>();
                // Every registered IPluginCommand is gathered once, here; plugins registered later
                // are not picked up by this collection.
                this.ToolCommands = new ObservableCollection<IPluginCommand>(ServiceLocator.Current.GetAllInstances<IPluginCommand>());
            }

            //-------- ViewModel の初期化 --------

            // ウォッチ ウィンドウ Viewmodel を初期化
            this.Watch = new WatchViewModel(this.host);

            //スコープ ウィンドウ ViewModel初期化
            this.Scope = new ScopeViewModel(this.host);



            //-------- プロパティの初期化 --------

            // ポート名の候補の更新
            this.ExecuteUpdatePortNames();

            // ホストイベントハンドラの登録
            this.host.Connected += this.host_Connected;
            // ExecuteUpdatePortNames has already restarted the timer in its finally block, so a
            // first tick may run on a pool thread before these handlers and the PortName below are
            // set.
            this.host.Disconnected += this.host_Disconnected;
            this.host.ProjectChanged += this.host_ProjectChanged;

            // Builds the initial variable list from the project the host holds at start-up; later
            // projects refresh it through host_ProjectChanged.
            this.UpdateVariableInfos();

            // Index 0 is the blank entry added by ExecuteUpdatePortNames, so index 1 is the first
            // real port: ports COM3 and COM5 give PortName COM3. With no ports, ElementAtOrDefault
            // returns null, which Connect treats like an empty name, so the box stays closed.
            this.PortName = this.PortNames.ElementAtOrDefault(1); // １つ目は空白

            //-------- Connect Timerの開始 --------

            this.StartConnectTimer();
        }

        /// <summary>
        /// ViewModel の終了処理を行います。
        /// </summary>
        ~MainWindowViewModel()
        {
            // Runs only from the finalizer; with disposing false nothing is released and only
            // IsDisposed is set, because the timer, child view models and host may already have
            // been finalized.
            this.Dispose(false);
        }

        #endregion

        //==========================================================
        #region Events

        #region ホスト

        /// <summary>
        /// ホストが接続したときのイベント ハンドラです。
        /// </summary>
        private void host_Connected(object sender, EventArgs e)
        {
            // Builds, for example, "Connected, <cpu>, <scope>, Clock: 48MHz" from the host's
            // reported info and ActualScopeBaseClock.
            this.Status = string.Join(", ", "Connected", this.host.CpuInfo, this.host.ScopeInfo, this.GetScopeBaseClockString());
        }

        /// <summary>
        /// ホストが切断したときのイベント ハンドラです。
        /// </summary>
        private void host_Disconnected(object sender, EventArgs e)
        {
            this.Status = "Disconnected";
        }

        /// <summary>
        /// ホストのプロジェクトが変わったときのイベント ハンドラです。
        /// </summary>
        private void host_ProjectChanged(object sender, EventArgs e)
        {
            // Rebuilds the list from the new project's settings, so rows bound to the old
            // project's infos are discarded.
            this.UpdateVariableInfos();
            // ScopeBaseClock reads through to the new project, so the view is told to re-read it.
            this.RaisePropertyChanged("ScopeBaseClock");
        }

        #endregion

        #endregion

        //==========================================================
        // Properties

        /// <summary>
        /// ポート名の候補の列挙を取得または設定します。
        /// </summary>
        public IEnumerable<string> PortNames
        {
            get { return this.portNames; }
            // Private setter: only ExecuteUpdatePortNames replaces the list, and it puts a blank
            // entry first.
            private set { this.Set(ref this.portNames, value); }
        }

        /// <summary>
        /// ポート名を取得または設定します。
        /// </summary>
        public string PortName
        {
            get { return this.portName; }
            set
            {
                // Changing the port does nothing at once; on the next timer tick Connect notices
                // the difference and reopens the box on the new port.
                this.Set(ref this.portName, value);
            }
        }
        private string portName = string.Empty;

        /// <summary>
        /// 状況を取得または設定します。
        /// </summary>
        public string Status
        {
            get { return this.status; }
            // Written both from Connect, which runs on the timer's thread-pool thread, and from
            // the host event handlers.
            set { this.Set("Status", ref this.status, value); }
        }
        private string status = "Disconnected";

        /// <summary>
        /// スコープ ベース クロックを取得または設定します。
        /// </summary>
        public int ScopeBaseClock
        {
            // There is no backing field; the value is read from whatever project the host holds.
            // ProjectChanged raises ScopeBaseClock.
            get { return this.host.ProjectSettings.Common.Communication.ScopeBaseClock; }
            set
            {
                this.host.ProjectSettings.Common.Communication.ScopeBaseClock = value;
                this.RaisePropertyChanged("ScopeBaseClock");
            }
        }

        /// <summary>
        /// 変数情報を取得または設定します。
        /// </summary>
        public ObservableCollection<ScopeExtendedVariableInfoViewModel> VariableInfos
        {
            get { return this.variableInfos; }
            // Only UpdateVariableInfos sets this, each time with a new collection, so views must
            // rebind on PropertyChanged rather than watch for collection changes.
            private set { this.Set(ref this.variableInfos, value); }
        }

        /// <summary>
        /// 変数情報ファイルのエラーを取得または設定します。
        /// </summary>
        public string VariableInfoFileError
        {
            get { return this.variableInfoFileError; }
            // An empty string means no problem was found; UpdateVariableInfoFileStatus rewrites it
            // on every timer tick.
            set { this.Set(ref this.variableInfoFileError, value); }
        }
        private string variableInfoFileError = string.Empty;

        /// <summary>
        /// ツールコマンドを取得または設定します。
        /// </summary>
        public ObservableCollection<IPluginCommand> ToolCommands
        {
            get { return this.toolCommands; }
            private set { this.Set(ref this.toolCommands, value); }
        }

        /// <summary>
        /// ウォッチ ウィンドウ ViewModel を取得します。
        /// </summary>
        public WatchViewModel Watch
        {
            get;
            private set;
        }

        /// <summary>
        /// スコープ ウィンドウ ViewModel を取得します。
        /// </summary>
        public ScopeViewModel Scope
        {
            get;
            private set;
        }

        //==========================================================
        #region Methods

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second call returns here, so closing the window and a later Dispose do not dispose
            // the host twice.
            if (this.IsDisposed)
                return;

            // マネージリソースの破棄
            if (disposing)
            {
                // The timer goes first so no new tick is queued against the child view models or
                // host after they are disposed.
                this.connectTimer.Dispose();
                this.Watch.Dispose();
                this.Scope.Dispose();
                this.host.Dispose();
            }

            this.IsDisposed = true;
        }

        /// <summary>
        /// オブジェクトが破棄されているかを取得します。
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// 変数情報を更新します。
        /// </summary>
        private void UpdateVariableInfos()
        {
            // Each project info gets one wrapper view model, in the project's order; an empty
            // project list yields an empty collection.
            this.VariableInfos = new ObservableCollection<ScopeExtendedVariableInfoViewModel>(
                this.host.ProjectSettings.Common.VariableInfos.Select((i) => new ScopeExtendedVariableInfoViewModel(i)));
        }

        private void AutoConnect(object stateInfo)
        {
            // Re-entry guard: with a 1000 ms period, a tick that arrives while the previous one is
            // still working returns at once instead of running a second Connect alongside it.
            if (this.isAutoConnecting)
                return;

            this.isAutoConnecting = true;

            try
            {
                // The file check runs on every tick before Connect, so VariableInfoFileError stays
                // current even when no port is selected.
                this.UpdateVariableInfoFileStatus();

                this.Connect();
            }
            finally
            {
                // Cleared in finally so an exception from the check or from Connect does not leave
                // auto-connect blocked for good.
                this.isAutoConnecting = false;
            }
        }

        private void Connect()
        {
            // With a port name set, the box is reopened whenever it is closed or open on another
            // port; with none, an open box is closed and a closed one only resets Status.
            if (!string.IsNullOrEmpty(this.PortName))
            {
                // Example: open on COM3 while PortName is COM5 gives a different name, so the box
                // is closed, switched to COM5 and opened again; already open on COM5 does nothing.
                if (!this.host.IsConnected || this.host.ScopeBox.PortName != this.PortName)
                {
                    try
                    {
                        // The box is closed before its PortName is changed, so this method never
                        // switches the port while the box is open.
                        this.host.CloseScopeBox();
                        this.host.ScopeBox.PortName = this.PortName;
                        this.host.OpenScopeBox();
                    }
                    catch
                    {
                        // A failed open leaves Status saying Disconnected plus scope and clock
                        // details, and the next tick tries again.
                        this.Status = string.Join(", ", "Disconnected", this.host.ScopeInfo, this.GetScopeBaseClockString());
                    }
                }
            }
            else
            {
                if (this.host.IsConnected)
                {
                    try
                    {
                        // Errors while closing are swallowed so they do not escape the timer
                        // callback, where an unhandled exception would end the process.
                        this.host.CloseScopeBox();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    this.Status = "Disconnected";
                }
            }
        }

        private string GetScopeBaseClockString()
        {
            int? clock = this.host.ActualScopeBaseClock;

            // The clock is taken as Hz and scaled by 1e-6, so 48000000 gives "Clock: 48MHz" and a
            // null clock gives "Clock: unknown"; the number is formatted with the current culture.
            return "Clock: " + (clock != null ? clock * 1e-6 + "MHz" : "unknown");
        }

        private void StopConnectTimer()
        {
            // Infinite for both times disarms the timer without disposing it, so it can be started
            // again.
            this.connectTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void StartConnectTimer()
        {
            // A due time of 0 fires the first tick right away, then one every 1000 ms; calling
            // this on a running timer just restarts that schedule.
            this.connectTimer.Change(0, 1000);
        }

        private void UpdateVariableInfoFileStatus()
        {
            VariableInfoFileSettings fileSettings = this.host.ProjectSettings.Common.VariableInfoFile;

            try
            {
                // File.Exists returns false without throwing for a null, empty or unreadable path,
                // so a project with no file set reports the file as missing. Only a file newer
                // than the stored Timestamp counts as modified; an older one is treated as fine.
                if (!File.Exists(fileSettings.Path))
                {
                    // ファイルが存在しない
                    this.VariableInfoFileError = "Variable info file is missing";
                }
                else if (File.GetLastWriteTime(fileSettings.Path) > fileSettings.Timestamp)
                {
                    // ファイルのタイムスタンプが保持していたものと異なる
                    this.VariableInfoFileError = "Variable info file is modified";
                }
                else
                {
                    // エラーが見つからない
                    this.VariableInfoFileError = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the check, such as one from GetLastWriteTime, becomes a
                // two-line message: the fixed text, a CRLF, then the exception message.
                this.VariableInfoFileError = string.Join("\r\n", "Error has ocurred when checking Variable info file", ex.Message);
            }
        }

        #endregion

        //==========================================================
        #region Commands

        #region CloseCommand

        private RelayCommand<CancelEventArgs> closeCommand;

        /// <summary>
        /// Close コマンドを取得します。
        /// </summary>
        public RelayCommand<CancelEventArgs> CloseCommand
        {
            get
            {
                // Created lazily on first get and then reused, the same pattern as every command
                // below.
                return this.closeCommand ?? (this.closeCommand = new RelayCommand<CancelEventArgs>(this.ExecuteClose));
            }
        }

        /// <summary>
        /// The order is: stop the timer, close the box, save, then dispose. Saving opens Save As
        /// when no project file is set. A failure shows a message and skips the steps after it.
        /// A save that fails cancels the closing, and the timer starts again to reconnect.
        /// </summary>
        private void ExecuteClose(CancelEventArgs e)
        {
            try
            {
                // Stopping the timer first keeps a tick from reopening the box between the close
                // and the save.
                this.StopConnectTimer();
                this.host.CloseScopeBox();

                if (!this.ExecuteSaveProject())
                {
                    // Setting Cancel on the closing args keeps the window open, and auto-connect
                    // resumes because the view model stays in use.
                    e.Cancel = true;
                    this.StartConnectTimer();
                    return;
                }

                // Releases the timer, child view models and host; the window then closes because
                // Cancel stays false.
                this.Dispose();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        #endregion

        #region NewProjectCommand

        private RelayCommand newProjectCommand;

        /// <summary>
        /// NewProject コマンドを取得します。
        /// </summary>
        public RelayCommand NewProjectCommand
        {
            get
            {
                return this.newProjectCommand ??
                    (this.newProjectCommand = new RelayCommand(this.ExecuteNewProject));
            }
        }

        private void ExecuteNewProject()
        {
            // The timer is stopped for the whole change so no new tick runs Connect against a
            // half-built project.
            this.StopConnectTimer();

            try
            {
                // Errors from NewProject are not caught here; they propagate after finally
                // restarts the timer.
                this.host.NewProject();

                // A new project immediately asks for a variables file; cancelling that dialog
                // leaves the project as NewProject made it.
                this.ExecuteLoadVariables();
            }
            finally
            {
                this.StartConnectTimer();
            }

        }

        #endregion

        #region OpenProjectCommand

        private RelayCommand openProjectCommand;

        /// <summary>
        /// OpenProject コマンドを取得します。
        /// </summary>
        public RelayCommand OpenProjectCommand
        {
            get
            {
                return this.openProjectCommand ??
                    (this.openProjectCommand = new RelayCommand(this.ExecuteOpenProject));
            }
        }

        private void ExecuteOpenProject()
        {
            OpenFileDialog dialog = new OpenFileDialog();

            dialog.Title = "Open Project File";
            dialog.Filter = "PRIVETIX Scope Project|*.dtlsp|All types|*.*";

            // The last project is preselected only if that file still exists; otherwise the dialog
            // opens at its default location.
            if (!string.IsNullOrEmpty(UserAppSettings.Current.ProjectFile) && File.Exists(UserAppSettings.Current.ProjectFile))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(UserAppSettings.Current.ProjectFile);
                dialog.FileName = Path.GetFileName(UserAppSettings.Current.ProjectFile);
            }

            if (dialog.ShowDialog() == true)
            {
                // Stopped only after the user confirms, so cancelling the dialog leaves
                // auto-connect untouched.
                this.StopConnectTimer();

                try
                {
                    try
                    {
                        this.host.OpenProject(dialog.FileName);
                    }
                    catch (Exception ex)
                    {
                        // A failed open is reported, and the timer still restarts in whatever
                        // state OpenProject left the host.
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
                finally
                {
                    this.StartConnectTimer();
                }
            }
        }

        #endregion

        #region SaveProjectCommand

        private RelayCommand saveProjectCommand;

        /// <summary>
        /// SaveProject コマンドを取得します。
        /// </summary>
        public RelayCommand SaveProjectCommand
        {
            get
            {
                return this.saveProjectCommand ??
                    (this.saveProjectCommand = new RelayCommand(() => this.ExecuteSaveProject()));
            }
        }

        /// <summary>
        /// Returns false when saving failed; a Save As dialog that is cancelled saves nothing and
        /// returns true.
        /// </summary>
        private bool ExecuteSaveProject()
        {
            // A set project file means a plain save to that file; with none, saving falls through
            // to Save As and returns its result.
            if (!string.IsNullOrEmpty(UserAppSettings.Current.ProjectFile))
            {
                try
                {
                    this.host.SaveProject();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                    return false;
                }
            }
            else
            {
                return this.ExecuteSaveAsProject();
            }
            return true;
        }

        #endregion

        #region SaveAsProjectCommand

        private RelayCommand saveAsProjectCommand;

        /// <summary>
        /// SaveAsProject コマンドを取得します。
        /// </summary>
        public RelayCommand SaveAsProjectCommand
        {
            get
            {
                return this.saveAsProjectCommand ??
                    (this.saveAsProjectCommand = new RelayCommand(() => this.ExecuteSaveAsProject()));
            }
        }

        private bool ExecuteSaveAsProject()
        {
            SaveFileDialog dialog = new SaveFileDialog();

            dialog.Title = "Save As New Project File";
            dialog.Filter = "PRIVETIX Scope Project|*.dtlsp|All types|*.*";

            // Unlike Open, the last project path is used as the starting point even if that file
            // no longer exists.
            if (!string.IsNullOrEmpty(UserAppSettings.Current.ProjectFile))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(UserAppSettings.Current.ProjectFile);
                dialog.FileName = Path.GetFileName(UserAppSettings.Current.ProjectFile);
            }

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    this.host.SaveProject(dialog.FileName);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                    return false;
                }
            }
            // Cancelling the dialog also lands here and returns true, so closing the window goes
            // ahead without saving.
            return true;
        }

        #endregion

        #region LoadVariablesCommand

        private RelayCommand loadVariablesCommand;

        /// <summary>
        /// LoadVariables コマンドを取得します。
        /// </summary>
        public RelayCommand LoadVariablesCommand
        {
            get
            {
                return this.loadVariablesCommand ??
                    (this.loadVariablesCommand = new RelayCommand(this.ExecuteLoadVariables));
            }
        }

        private void ExecuteLoadVariables()
        {
            OpenFileDialog dialog = new OpenFileDialog();

            dialog.Title = "Load Variables File";
            dialog.Filter = "Text CSV|*.csv|All types|*.*";

            // The dialog starts at the variables file the project already names, if it names one.
            if (!string.IsNullOrEmpty(this.host.ProjectSettings.Common.VariableInfoFile.Path))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(this.host.ProjectSettings.Common.VariableInfoFile.Path);
                dialog.FileName = Path.GetFileName(this.host.ProjectSettings.Common.VariableInfoFile.Path);
            }

            if (dialog.ShowDialog() == true)
            {
                this.StopConnectTimer();

                try
                {
                    try
                    {
                        this.host.LoadVariables(dialog.FileName);

                        // The confirmation is shown only if LoadVariables did not throw; a failure
                        // shows its message instead.
                        System.Windows.MessageBox.Show("Varables information has been loaded");
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                }
                finally
                {
                    this.StartConnectTimer();
                }
            }
        }

        #endregion

        #region UpdateVariablesCommand

        private RelayCommand updateVariablesCommand;

        /// <summary>
        /// UpdateVariables コマンドを取得します。
        /// </summary>
        public RelayCommand UpdateVariablesCommand
        {
            get
            {
                return this.updateVariablesCommand ??
                    (this.updateVariablesCommand = new RelayCommand(this.ExecuteUpdateVariables));
            }
        }

        private void ExecuteUpdateVariables()
        {
            string currentPath = this.host.ProjectSettings.Common.VariableInfoFile.Path;

            // Reloads from the stored path when that file exists; a missing path or file goes
            // straight to the Load dialog.
            if (!string.IsNullOrEmpty(currentPath) && File.Exists(currentPath))
            {
                this.StopConnectTimer();

                try
                {
                    try
                    {
                        this.host.LoadVariables(currentPath);

                        System.Windows.MessageBox.Show("Varables information has been updated");
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                        // On failure the user picks another file; that call stops and starts the
                        // timer itself, and the outer finally starts it again, which only restarts
                        // the schedule.
                        this.ExecuteLoadVariables();
                    }
                }
                finally
                {
                    this.StartConnectTimer();
                }
            }
            else
            {
                this.ExecuteLoadVariables();
            }
        }

        #endregion

        #region UpdatePortNamesCommand

        private RelayCommand updatePortNamesCommand;

        /// <summary>
        /// UpdatePortNames コマンドを取得します。
        /// </summary>
        public RelayCommand UpdatePortNamesCommand
        {
            get
            {
                return this.updatePortNamesCommand ??
                    (this.updatePortNamesCommand = new RelayCommand(this.ExecuteUpdatePortNames));
            }
        }

        private void ExecuteUpdatePortNames()
        {
            // A failure anywhere in the refresh is shown and the old list is kept, since PortNames
            // is assigned only after the new list is built.
            this.StopConnectTimer();

            try
            {
                try
                {
                    // ホストを切断
                    this.host.CloseScopeBox();

                    // ポート名を取得
                    var list = new List<string>(ScopeBox.GetPortNames());

                    // 空白データを１番先頭に挿入
                    list.Insert(0, string.Empty);

                    // ポート名を更新
                    this.PortNames = list;
                    // Resetting to the blank entry means later ticks only report Disconnected
                    // until the user chooses a port.
                    this.PortName = string.Empty;
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }
            finally
            {
                // Connect Timer スタート
                this.StartConnectTimer();
            }
        }

        #endregion

        #region ConnectCommand

        private RelayCommand connectCommand;

        /// <summary>
        /// Connect コマンドを取得します。
        /// </summary>
        public RelayCommand ConnectCommand
        {
            get
            {
                return this.connectCommand ??
                    (this.connectCommand = new RelayCommand(this.ExecuteConnect));
            }
        }

        private void ExecuteConnect()
        {
            // Connecting is left to the timer: this only rearms it with due time 0, so Connect
            // runs almost at once, and only if PortName is set.
            this.StartConnectTimer();
        }

        #endregion

        #region DisconnectCommand

        private RelayCommand disconnectCommand;

        /// <summary>
        /// Disconnect コマンドを取得します。
        /// </summary>
        public RelayCommand DisconnectCommand
        {
            get
            {
                return this.disconnectCommand ??
                    (this.disconnectCommand = new RelayCommand(this.ExecuteDisconnect));
            }
        }

        private void ExecuteDisconnect()
        {
            // The timer is stopped before closing so the next tick does not reopen the box; it
            // stays stopped until a command that restarts it runs, such as Connect or opening a
            // project.
            this.StopConnectTimer();
            this.host.CloseScopeBox();
        }

        #endregion

        #endregion

        #region フィールド

        // ホスト
        private ScopeAppHost host;

        // ポート名の候補
        private IEnumerable<string> portNames;

        // 変数情報
        private ObservableCollection<ScopeExtendedVariableInfoViewModel> variableInfos;

        // コマンドリスト
        private ObservableCollection<IPluginCommand> toolCommands;

        // 自動接続タイマー
        private Timer connectTimer;

        // 自動接続中か
        private bool isAutoConnecting;

        #endregion
    }
}
