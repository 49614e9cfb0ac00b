/*
 * Groups the persisted scope configuration (time base, trigger and channel list) into
 * XML-serializable classes with working defaults. After loading, Relink takes the known variables
 * and re-attaches each channel's variable info by name. It then pairs channels with the global
 * user channel settings by index: existing user entries are adopted, and a channel's own settings
 * are appended for any index beyond them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.Devices.ScopeBox;
using BrabeLia.Scope.ScopeApp.Models.Host;
using System.Xml.Serialization;

namespace BrabeLia.Scope.ScopeApp.Models.Scope {
    [Serializable]
    public class ScopeSettings {
        public ScopeTimeSettings Time { get; set;}
        public ScopeTriggerSettings Trigger { get; set;}

        public List<ScopeChannel> Channels { get; set;}

        public ScopeSettings() {
            Time = new ScopeTimeSettings();
            Trigger = new ScopeTriggerSettings();
            Channels = new List<ScopeChannel>();
        }

        /// <summary>
        /// Matches by exact name and the first hit wins, so duplicate names in infos bind to the
        /// earliest one. An unknown name falls back to the shared empty info.
        /// </summary>
        public void Relink(IEnumerable<ScopeExtendedVariableInfo> infos) {
            foreach (var channel in Channels) {
                var info =  infos.FirstOrDefault( i=> i.Name == channel.VariableName);
                channel.VariableInfo = info ?? CommonSettings.EmptyVariableInfo;
            }

            // Example: with two user entries and three channels, channels 0 and 1 take entries 0
            // and 1, and channel 2's own settings are added as entry 2. Colours therefore follow
            // the channel index, not the project.
            for (int i = 0; i < Channels.Count; i++) {
                if (i < UserAppSettings.Current.Scope.Channels.Count) {
                    Channels[i].UserAppSettings = UserAppSettings.Current.Scope.Channels[i];
                }
                else {
                    UserAppSettings.Current.Scope.Channels.Add(Channels[i].UserAppSettings);
                }
            }
        }
    }

    [Serializable]
    public class ScopeTimeSettings {
        [XmlAttribute]
        public int SamplingPeriodMicrosecond { get; set;}
        [XmlAttribute]
        public int RecordLength { get; set;}
        /// <summary>
        /// Defaults to a 100 µs period and a 101-sample record. ScopeModel.SetScopeSettings sends
        /// the period divided by 10 (100 becomes 10) and multiplies the record length by
        /// Trigger.Position for the pre-trigger count.
        /// </summary>
        public ScopeTimeSettings() {
            SamplingPeriodMicrosecond = 100;
            RecordLength = 101;
        }
    }

    /// <summary>
    /// Has no constructor, so every value starts at its type default. Position is a fraction of the
    /// record, Level is in displayed (scaled) units, and Source is an index into Channels.
    /// </summary>
    [Serializable]
    public class ScopeTriggerSettings {
        [XmlAttribute]
        public double Position { get; set;}
        [XmlAttribute]
        public double Level { get; set;}
        [XmlAttribute]
        public int Source { get; set;}
        [XmlAttribute]
        public TriggerEdge Edge { get; set;}
        [XmlAttribute]
        public TriggerMode Mode { get; set;}
    }

    [Serializable]
    public class ScopeZoomSettings {
        [XmlAttribute]
        public double Magnification { get; set;}
        [XmlAttribute]
        public double Position { get; set;}
        /// <summary>
        /// Magnification starts at 1.0; Position keeps 0.
        /// </summary>
        public ScopeZoomSettings() {
            Magnification = 1.0;
        }
    }
}
