/*
 * Records which variable info CSV was loaded and its modification time, both stored as XML
 * attributes.
 */
namespace BrabeLia.Scope.ScopeApp.Common.Models
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// 変数情報ファイル(CSV)に格納されている変数仕様に関する設定
    /// </summary>
    [Serializable]
    public class VariableInfoFileSettings
    {
        // ----

        /// <summary>
        /// 初期化する
        /// </summary>
        public VariableInfoFileSettings()
        {
            // Path starts as an empty string rather than null; Timestamp stays at
            // default(DateTime) until it is set.
            this.Path = string.Empty;
        }

        // ----

        /// <summary>
        /// 読み込んだ変数情報ファイル(CSV)のファイルパス
        /// </summary>
        [XmlAttribute]
        public string Path { get; set; }

        /// <summary>
        /// 読み込んだ変数情報ファイル(CSV)の更新時刻
        /// </summary>
        [XmlAttribute]
        public DateTime Timestamp { get; set; }
    }
}
