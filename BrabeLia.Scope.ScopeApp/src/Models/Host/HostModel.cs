/*
 * Holds the session state: it loads the user app settings and the last project, creates the scope
 * box driver, and builds ScopeModel and WatchModel with itself as their IHost and with their part
 * of the project settings. New, open and load-variables first close the box, then replace or
 * update ProjectSettings and raise ProjectSettingsChanged with the current instance. OpenScopeBox
 * runs the box setup steps and marks the host connected only after they all succeed. IsConnected
 * raises Connected or Disconnected on each change of state, including when a read finds that the
 * box is no longer open.
 */
namespace BrabeLia.Scope.ScopeApp.Models.Host
{
    using System;

    using BrabeLia.Scope.Devices.ScopeBox;
    using BrabeLia.Scope.ScopeApp.Models.Scope;
    using BrabeLia.Scope.ScopeApp.Models.Watch;

    /// <summary>
    /// ホスト的な扱いのデータを管理するクラス
    /// </summary>
    internal class HostModel : IHost, IDisposable
    {
        private bool isConnected;

        /// <summary>
        /// インスタンスを初期化する
        /// </summary>
        public HostModel()
        {
            // User settings load first because the project path comes from them; ScopeModel and
            // WatchModel come last because they receive this host and sections of the loaded
            // ProjectSettings.
            UserAppSettings.LoadCurrent();
            this.ProjectSettings = ProjectSettings.LoadOrDefault(UserAppSettings.Current.ProjectFile);
            this.ScopeBox = new BrabeLia.Scope.Devices.ScopeBox.ScopeBox();
            this.CpuInfo = new CpuInfo();
            this.ScopeInfo = new ScopeInfo();
            this.ScopeModel = new ScopeModel(this, this.ProjectSettings.Scope);
            this.WatchModel = new WatchModel(this, this.ProjectSettings.Watch);
        }

        /// <summary>
        /// インスタンスが破棄されていない場合、内部リソースを開放する
        /// （ファイナライザ処理）
        /// </summary>
        ~HostModel()
        {
            // Passes false, so ScopeBox and WatchModel are not touched from the finalizer.
            this.Dispose(false);
        }

        /// <summary>
        /// 接続時に発生するイベント
        /// </summary>
        public event EventHandler Connected;

        /// <summary>
        /// 切断時に発生するイベント
        /// </summary>
        public event EventHandler Disconnected;

        /// <summary>
        /// プロジェクト設定の変更時に発生するイベント
        /// </summary>
        public event EventHandler<ProjectSettingChangedEventArgs> ProjectSettingsChanged;

        /// <summary>
        /// スコープ・ボックスを操作するインスタンス
        /// </summary>
        public BrabeLia.Scope.Devices.ScopeBox.ScopeBox ScopeBox { get; private set; }

        /// <summary>
        /// スコープ・ボックスから読み出したCPU情報
        /// </summary>
        public CpuInfo CpuInfo { get; private set; }

        /// <summary>
        /// スコープ情報
        /// </summary>
        public ScopeInfo ScopeInfo { get; private set; }

        /// <summary>
        /// スコープ・ボックスから取得した実際のベースクロック
        /// </summary>
        public int? ActualScopeBaseClock { get; private set; }

        /// <summary>
        /// スコープ・ボックスと接続しているかどうか
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Reading the property checks the box; if it is no longer open, the setter flips
                // the state and raises Disconnected during this getter.
                if (!this.ScopeBox.IsOpen)
                {
                    this.IsConnected = false;
                }

                return this.isConnected;
            }
            private set
            {
                // Events fire only on a real change, so repeated CloseScopeBox calls raise
                // Disconnected at most once.
                if (this.isConnected == value) { return; }

                this.isConnected = value;
                if (value)
                {
                    this.OnConnected(EventArgs.Empty);
                    return;
                }

                this.OnDisconnected(EventArgs.Empty);
            }
        }

        /// <summary>
        /// 全プロジェクトで共有する設定を格納したインスタンス
        /// </summary>
        public CommonSettings CommonSettings
        {
            // Read through the current ProjectSettings, so this follows any project swap.
            get { return this.ProjectSettings.Common; }
        }

        /// <summary>
        /// プロジェクト固有の設定を格納したインスタンス
        /// </summary>
        public ProjectSettings ProjectSettings { get; private set; }

        /// <summary>
        /// オシロスコープに関するデータ処理を行うインスタンス
        /// </summary>
        public ScopeModel ScopeModel { get; private set; }

        /// <summary>
        /// 変数ウォッチに関するデータ処理を行うインスタンス
        /// </summary>
        public WatchModel WatchModel { get; private set; }

        /// <summary>
        /// 破棄済みかどうか
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Disposeパターンに対応した、リソース解放メソッド
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 新しいプロジェクトを作成する
        /// </summary>
        public void NewProject()
        {
            // Closing first means a connection set up with the old project's base clock does not
            // carry over to the new settings.
            this.CloseScopeBox();
            this.ProjectSettings = new ProjectSettings();
            UserAppSettings.Current.ProjectFile = "";
            this.OnProjectSettingsChanged(new ProjectSettingChangedEventArgs(this.ProjectSettings));
        }

        /// <summary>
        /// プロジェクトを開く
        /// </summary>
        /// <param name="path">プロジェクトファイルのパス</param>
        public void OpenProject(string path)
        {
            this.CloseScopeBox();
            // If Load throws, the box is already closed, but ProjectSettings and the stored
            // project path are left unchanged.
            this.ProjectSettings = ProjectSettings.Load(path);
            UserAppSettings.Current.ProjectFile = path;
            this.OnProjectSettingsChanged(new ProjectSettingChangedEventArgs(this.ProjectSettings));
        }

        /// <summary>
        /// 現在のプロジェクトファイルへ保存する
        /// </summary>
        public void SaveProject()
        {
            // Saves to the path recorded in UserAppSettings, which NewProject sets to an empty
            // string.
            this.SaveProject(UserAppSettings.Current.ProjectFile);
        }

        /// <summary>
        /// 指定したパスへプロジェクトを保存する
        /// </summary>
        /// <param name="path">プロジェクトファイルのパス</param>
        public void SaveProject(string path)
        {
            // After a save, the path becomes the current project and the user settings are
            // written, so the next HostModel constructor loads this project.
            ProjectSettings.Save(path, this.ProjectSettings);
            UserAppSettings.Current.ProjectFile = path;
            UserAppSettings.SaveCurrent();
        }

        /// <summary>
        /// 変数情報を読み込む
        /// </summary>
        /// <param name="path">変数情報ファイルのパス</param>
        public void LoadVariables(string path)
        {
            this.CloseScopeBox();
            // Variables are loaded into the existing ProjectSettings instance, which is still
            // passed in the event so listeners refresh from it.
            this.ProjectSettings.LoadVariables(path);
            this.OnProjectSettingsChanged(new ProjectSettingChangedEventArgs(this.ProjectSettings));
        }

        /// <summary>
        /// スコープ・ボックスを開いて接続する
        /// </summary>
        public void OpenScopeBox()
        {
            this.ScopeBox.Open();
            try
            {
                // Cleared before setup, so if any step throws it stays null instead of holding a
                // value from an earlier connection.
                this.ActualScopeBaseClock = null;
                // The order is: activate the scope, set the configured base clock, read back the
                // clock the box actually uses, then fetch the scope and CPU information.
                this.ScopeBox.ActivateScope();
                this.ScopeBox.SetScopeBaseClock(this.ProjectSettings.Common.Communication.ScopeBaseClock);
                this.ActualScopeBaseClock = this.ScopeBox.GetScopeBaseClock();
                this.ScopeInfo = this.ScopeBox.GetScopeInfo();
                this.CpuInfo = this.ScopeBox.GetCpuInfo();
            }
            catch
            {
                // A failed open closes the box again, so it is not left open while the host
                // reports disconnected.
                this.ScopeBox.Close();
                throw;
            }
            // Connected is raised only after every step succeeds, so handlers see fresh ScopeInfo,
            // CpuInfo and ActualScopeBaseClock.
            this.IsConnected = true;
        }

        /// <summary>
        /// スコープ・ボックスを閉じる
        /// </summary>
        public void CloseScopeBox()
        {
            this.ScopeBox.Close();
            // Raises Disconnected only if the host was marked connected.
            this.IsConnected = false;
        }

        /// <summary>
        /// 接続イベントを発生させる
        /// </summary>
        /// <param name="e">イベントデータ</param>
        protected virtual void OnConnected(EventArgs e)
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot cause a NullReferenceException; the other On methods follow the same pattern.
            var handler = this.Connected;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// 切断イベントを発生させる
        /// </summary>
        /// <param name="e">イベントデータ</param>
        protected virtual void OnDisconnected(EventArgs e)
        {
            var handler = this.Disconnected;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// プロジェクト設定の変更イベントを発生させる
        /// </summary>
        /// <param name="e">イベントデータ</param>
        protected virtual void OnProjectSettingsChanged(ProjectSettingChangedEventArgs e)
        {
            var handler = this.ProjectSettingsChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Disposeパターンの基本実装
        /// </summary>
        /// <param name="disposing">
        /// Disposeメソッドからの呼び出し時はtrue、
        /// ファイナライザからの呼び出し時はfalse</param>
        protected virtual void Dispose(bool disposing)
        {
            // Calls after the first are ignored.
            if (this.IsDisposed) { return; }

            if (disposing)
            {
                // Managed members are released only on the Dispose path.
                this.ScopeBox.Dispose();
                this.WatchModel.Dispose();
            }

            this.IsDisposed = true;
        }
    }
}
