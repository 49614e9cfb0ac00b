using System;
using ScopeBox = BrabeLia.Scope.Devices.ScopeBox;
using System.Xml.Serialization;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models
{
    /// <summary>
    ///     Represents the settings of scope trigger
    /// </summary>
    [Serializable]
    public class ScopeTriggerSettings
    {
        /// <summary>
        /// No range is enforced here; any value is written and read back as is.
        /// </summary>
        [XmlAttribute]
        public double Position { get; set; }

        [XmlAttribute]
        public double Level { get; set; }

        /// <summary>
        /// Stored as a plain number, so unlike watch channels it is never relinked by name.
        /// </summary>
        [XmlAttribute]
        public int Source { get; set; }

        /// <summary>
        ///     Gets or sets the trigger edge
        /// </summary>
        [XmlAttribute]
        public ScopeBox.TriggerEdge Edge { get; set; }

        /// <summary>
        ///     Gets or sets the trigger mode
        /// </summary>
        [XmlAttribute]
        public ScopeBox.TriggerMode Mode { get; set; }
    }
}
