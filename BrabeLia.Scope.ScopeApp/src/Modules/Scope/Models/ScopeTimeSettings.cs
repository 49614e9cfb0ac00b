using System;
using System.Xml.Serialization;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models
{
    /// <summary>
    ///     Time-based settings for scope
    /// </summary>
    [Serializable]
    public class ScopeTimeSettings
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="ScopeTimeSettings" /> class
        /// </summary>
        public ScopeTimeSettings()
        {
            // Defaults apply to new instances; XmlSerializer also runs this constructor, so
            // attributes missing from a saved file keep these values.
            SamplingPeriodMicrosecond = 100;
            RecordLength = 101;
        }

        /// <summary>
        ///     Gets or sets the time record mode of the scope
        /// </summary>
        [XmlAttribute]
        public ScopeTimeMode Mode { get; set; }

        /// <summary>
        ///     Gets or sets the sampling period in microseconds
        /// </summary>
        [XmlAttribute]
        public int SamplingPeriodMicrosecond { get; set; }

        /// <summary>
        ///     Gets or sets the length of the recorded data
        /// </summary>
        [XmlAttribute]
        public int RecordLength { get; set; }
    }
}
