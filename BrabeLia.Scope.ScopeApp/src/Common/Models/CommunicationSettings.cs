/*
 * Holds the scope box communication settings; ScopeBaseClock is written as an XML attribute and
 * sent to the box by HostModel.OpenScopeBox.
 */
namespace BrabeLia.Scope.ScopeApp.Common.Models
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// 外部通信に関する設定
    /// </summary>
    [Serializable]
    public class CommunicationSettings
    {
        // ----

        /// <summary>
        /// スコープ・ボックスとの通信に関する設定情報を
        /// 管理するインスタンスを初期化する
        /// </summary>
        public CommunicationSettings()
        {
            // The default base clock is 8,000,000 Hz, i.e. 8 MHz.
            this.ScopeBaseClock = 8000000;
        }

        // ----

        /// <summary>
        /// スコープ・ボックスのベースクロック [Hz]
        /// </summary>
        [XmlAttribute]
        public int ScopeBaseClock { get; set; }
    }
}
