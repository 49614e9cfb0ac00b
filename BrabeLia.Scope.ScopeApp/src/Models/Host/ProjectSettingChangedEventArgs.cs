/*
 * Carries the ProjectSettings instance that HostModel holds after NewProject, OpenProject or
 * LoadVariables, so ProjectSettingsChanged handlers can read the new settings from the event.
 */
namespace BrabeLia.Scope.ScopeApp.Models.Host
{
    using System;

    /// <summary>
    /// プロジェクト・ファイルの変更を通知するイベントデータ
    /// </summary>
    public class ProjectSettingChangedEventArgs : EventArgs
    {
        /// <summary>
        /// プロジェクト・ファイルの情報を初期化する
        /// </summary>
        /// <param name="settings">プロジェクトファイルの内容</param>
        public ProjectSettingChangedEventArgs(ProjectSettings settings)
        {
            this.ProjectSettings = settings;
        }

        /// <summary>
        /// プロジェクトファイルの内容
        /// </summary>
        public ProjectSettings ProjectSettings { get; private set; }
    }
}
