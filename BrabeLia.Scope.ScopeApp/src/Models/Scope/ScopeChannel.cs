/*
 * Holds one scope channel's display setup and the variable it shows. XML serialization writes only
 * the variable name and the scale and position values; the full variable info and the
 * colour-bearing user settings are kept out and attached again later. A channel with no info reads
 * as the shared empty info instead of null. The name setter swaps in an info of the channel's own
 * before writing, so no channel ever renames that shared object.
 */
using System;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Models.Host;
using System.Windows.Media;
using System.Xml.Serialization;

namespace BrabeLia.Scope.ScopeApp.Models.Scope {
    [Serializable]
    public class ScopeChannel {
        private ScopeExtendedVariableInfo variableInfo;
        /// <summary>
        /// Kept out of the XML; only VariableName below is written. ScopeSettings.Relink or
        /// WatchSettings.Relink later replaces the info with the known variable whose Name matches.
        /// </summary>
        [XmlIgnore]
        public ScopeExtendedVariableInfo VariableInfo {
            // Callers never see null: a null field reads as CommonSettings.EmptyVariableInfo.
            get { return variableInfo ?? CommonSettings.EmptyVariableInfo; }
            set { variableInfo = value; }
        }
        /// <summary>
        /// The only link to the variable that survives XML. The serializer builds the channel with
        /// the parameterless constructor, so after loading it holds a fresh info carrying just this
        /// name until a Relink looks the name up.
        /// </summary>
        [XmlAttribute]
        public string VariableName {
            get { return VariableInfo.Name; }
            // An unset channel, or one on the shared empty info, gets an info of its own first, so
            // the name does not rename the empty info of every other channel.
            set {
                if (ReferenceEquals(VariableInfo, CommonSettings.EmptyVariableInfo)) variableInfo = new ScopeExtendedVariableInfo();
                VariableInfo.Name = value;
            }
        }
        [XmlAttribute]
        public double ValuePerDivision { get; set;}
        [XmlAttribute]
        public double Position { get; set;}
        [XmlAttribute]
        public double Offset { get; set;}
        [XmlAttribute]
        public bool Visible { get; set;}

        [XmlIgnore]
        public ScopeChannelUserAppSettings UserAppSettings { get; set;}

        /// <summary>
        /// Not serialized with the channel: the colour lives in UserAppSettings, which
        /// ScopeSettings.Relink replaces with the user channel entry at the same index.
        /// </summary>
        [XmlIgnore]
        public Color Color {
            get { return UserAppSettings.Color; }
            set { UserAppSettings.Color = value; }
        }

        /// <summary>
        /// Gives the channel an info of its own, so a name set during deserialization lands there.
        /// </summary>
        public ScopeChannel()
            :this(new ScopeExtendedVariableInfo()) {
        }

        /// <summary>
        /// Starts visible, at 1.0 per division and Position 0.5, with Offset left at 0. The info is
        /// stored as given, so passing CommonSettings.EmptyVariableInfo leaves the channel on the
        /// shared empty info.
        /// </summary>
        public ScopeChannel(ScopeExtendedVariableInfo info) {
            VariableInfo = info;
            ValuePerDivision = 1.0;
            Position = 0.5;
            Visible = true;
            UserAppSettings = new ScopeChannelUserAppSettings();
        }
    }
}
