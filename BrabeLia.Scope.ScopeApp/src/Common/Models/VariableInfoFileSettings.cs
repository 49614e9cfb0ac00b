namespace BrabeLia.Scope.ScopeApp.Common.Models
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// cpuinfo.jsonに格納されている変数仕様に関する設定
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
            // Starts empty rather than null so callers can read Path before any variable file is
            // loaded.
            this.Path = string.Empty;
        }

        // ----

        /// <summary>
        /// cpuinfo.jsonを読み込んだ場合のXML形式でのファイルパス
        /// </summary>
        [XmlAttribute]
        public string Path { get; set; }

        /// <summary>
        /// cpuinfo.jsonを読み込んだ場合の読み込み時間
        /// </summary>
        [XmlAttribute]
        public DateTime Timestamp { get; set; }
    }
}
