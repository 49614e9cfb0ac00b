namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models
{
    using System.Xml.Serialization;

    /// <summary>
    /// Settings of the cursors.
    /// </summary>
    [System.Serializable]
    public class ScopeCursorSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether cursor X1 is visible.
        /// </summary>
        [XmlAttribute]
        public bool VisibleCursorX1 { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether cursor X2 is visible.
        /// </summary>
        [XmlAttribute]
        public bool VisibleCursorX2 { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether cursor Y1 is visible.
        /// </summary>
        [XmlAttribute]
        public bool VisibleCursorY1 { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether cursor Y2 is visible.
        /// </summary>
        [XmlAttribute]
        public bool VisibleCursorY2 { get; set; }

        /// <summary>
        /// Gets or sets the value of cursor X1 position.
        /// </summary>
        [XmlAttribute]
        public double CursorX1Position { get; set; }

        /// <summary>
        /// Gets or sets the value of cursor X2 position.
        /// </summary>
        [XmlAttribute]
        public double CursorX2Position { get; set; }

        /// <summary>
        /// Gets or sets the value of cursor Y1 position.
        /// </summary>
        [XmlAttribute]
        public double CursorY1Position { get; set; }

        /// <summary>
        /// Gets or sets the value of cursor Y2 position.
        /// </summary>
        [XmlAttribute]
        public double CursorY2Position { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScopeCursorSettings" /> class.
        /// </summary>
        public ScopeCursorSettings()
        {
            // X1 starts at 1 and X2 at 0, so the two cursors do not overlap when first shown;
            // these values are only defaults and saved positions replace them.
            this.CursorX1Position = 1;
            this.CursorX2Position = 0;
            // Y cursors use the same 1 and 0 defaults as the X pair.
            this.CursorY1Position = 1;
            this.CursorY2Position = 0;
        }
    }
}
