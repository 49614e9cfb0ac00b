/*
 * Holds the list of math channels as a serializable settings object.
 */
using BrabeLia.Scope.ScopeApp.Models;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models.MathChannel
{
    /// <summary>
    /// 演算チャンネルに関する設定を提供します。
    /// </summary>
    [Serializable]
    public class ScopeMathSettings
    {
        public List<ScopeChannel> Channels { get; set; }

        /// <summary>
        /// 初期化を行います。
        /// </summary>
        public ScopeMathSettings()
        {
            // A new instance starts with an empty list rather than null, so channels can be added
            // straight away.
            Channels = new List<ScopeChannel>();
        }
    }
}
