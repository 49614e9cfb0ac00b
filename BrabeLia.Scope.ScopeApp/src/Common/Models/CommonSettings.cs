/*
 * Holds the shared settings as a serializable graph: communication options, details of the loaded
 * variable info CSV, and the user-registered variable list. HostModel reaches it through
 * ProjectSettings.Common, and OpenScopeBox reads Communication.ScopeBaseClock from it.
 */
namespace BrabeLia.Scope.ScopeApp.Common.Models
{
    using System;
    using System.Collections.Generic;

    using BrabeLia.Scope.Common;

    /// <summary>
    /// 共有データの設定情報
    /// </summary>
    [Serializable]
    public class CommonSettings
    {
        // ----

        /// <summary>
        /// 共通情報を管理するインスタンスを初期化する
        /// </summary>
        public CommonSettings()
        {
            // All three members are created here, so a new instance never starts with null
            // sub-settings; the static EmptyVariableInfo is not part of the instance data.
            this.Communication = new CommunicationSettings();
            this.VariableInfoFile = new VariableInfoFileSettings();
            this.VariableInfos = new List<ScopeExtendedVariableInfo>();
        }

        // ----

        /// <summary>
        /// 変数情報を確定できない時に使用する空の変数情報
        /// </summary>
        public static readonly ScopeExtendedVariableInfo EmptyVariableInfo = new ScopeExtendedVariableInfo()
        {
            Readable = false,
            Writable = false
        };

        // ----

        /// <summary>
        /// 外部通信に関する設定
        /// </summary>
        public CommunicationSettings Communication { get; set; }

        /// <summary>
        /// 変数情報ファイル(CSV)によって設定された変数情報に関する設定
        /// </summary>
        public VariableInfoFileSettings VariableInfoFile { get; set; }

        /// <summary>
        /// プロジェクト固有の、ユーザが設定した変数情報の登録設定
        /// </summary>
        public List<ScopeExtendedVariableInfo> VariableInfos { get; set; }
    }
}
