namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models
{
    using System.Xml.Serialization;

    /// <summary>
    /// Settings of the zooms.
    /// </summary>
    [System.Serializable]
    public class ScopeZoomSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether time zoom is visible.
        /// </summary>
        [XmlAttribute]
        public bool VisibleCursor { get; set; }

        /// <summary>
        /// Gets or sets the value of zoom magnification.
        /// </summary>
        [XmlAttribute]
        public double Magnification { get; set; }

        /// <summary>
        /// Gets or sets the value of zoom position.
        /// </summary>
        [XmlAttribute]
        public double Position { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScopeZoomSettings" /> class.
        /// </summary>
        public ScopeZoomSettings()
        {
            // Default zoom is 2x centred at 0.5; Position is a fraction of the time range, 0 to 1.
            this.Magnification = 2;
            this.Position = 0.5;
        }
    }
}
