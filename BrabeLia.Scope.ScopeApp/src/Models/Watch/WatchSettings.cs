/*
 * Persists the watch list's auto-read choice and its channels; auto read is off and AutoReadPeriod
 * is 1000 until set. Relink re-attaches each channel's variable info by exact name, the first
 * match winning. It falls back to the shared empty info when no variable matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Models.Host;
using System.Xml.Serialization;

namespace BrabeLia.Scope.ScopeApp.Models.Watch {
    [Serializable]
    public class WatchSettings {
        [XmlAttribute]
        public bool AllowAutoRead { get; set;}
        [XmlAttribute]
        public int AutoReadPeriod { get; set;}
        public List<WatchChannel> Channels { get; set;}

        public WatchSettings() {
            AutoReadPeriod = 1000;
            Channels = new List<WatchChannel>();
        }

        public void Relink(IEnumerable<ScopeExtendedVariableInfo> infos) {
            foreach (var channel in Channels) {
                var info = infos.FirstOrDefault(i => i.Name == channel.VariableName);
                channel.VariableInfo = info ?? CommonSettings.EmptyVariableInfo;
            }
        }
    }
}
