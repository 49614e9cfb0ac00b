/*
 * Stores the watch tool's XML-serialized settings: whether values are read automatically, how
 * often, and which channels are watched. Relink reattaches each channel to variable info by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Common.Models;

namespace BrabeLia.Scope.ScopeApp.Modules.Watch.Models
{
    /// <summary>
    ///     Encapsulates the settings of the data watch tool
    /// </summary>
    [Serializable]
    public class WatchSettings
    {
        /// <summary>
        /// Starting with an empty list lets Relink loop over Channels without a null check.
        /// </summary>
        public WatchSettings() {
            AutoReadPeriod = 1000;
            Channels = new List<WatchChannel>();
        }

        [XmlAttribute]
        public bool AllowAutoRead { get; set; }

        [XmlAttribute]
        public int AutoReadPeriod { get; set; }

        public List<WatchChannel> Channels { get; set; }

        public void Relink(IEnumerable<ScopeExtendedVariableInfo> infos) {
            ScopeExtendedVariableInfo info;
            foreach (var channel in Channels) {
                // The first exact name match wins. Channels with no match get
                // CommonSettings.EmptyVariableInfo instead of null.
                info = infos.FirstOrDefault(i => i.Name == channel.VariableName);
                channel.VariableInfo = info ?? CommonSettings.EmptyVariableInfo;
            }
        }
    }
}
