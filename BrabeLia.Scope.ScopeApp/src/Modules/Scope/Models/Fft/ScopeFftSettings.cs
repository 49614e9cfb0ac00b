/*
 * Stores the FFT options as XML attributes; ScopeFft reads them again on every UpdateFftData call.
 */
using System;
using System.Xml.Serialization;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models.Fft
{
    /// <summary>
    /// FFT演算に関する設定を提供します。
    /// </summary>
    [Serializable]
    public class ScopeFftSettings
    {
        [XmlAttribute]
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Index into the model's WaveData; an index past the last channel yields an empty
        /// spectrum.
        /// </summary>
        [XmlAttribute]
        public int Source { get; set; }
        [XmlAttribute]
        public ScopeFftHorizontalScope HorizontalScope { get; set; }
        [XmlAttribute]
        public ScopeFftVerticalScale VerticalScale { get; set; }
        [XmlAttribute]
        public ScopeFftWindowType WindowType { get; set; }
    }
}
