namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models
{
    using System.Xml.Serialization;

    /// <summary>
    /// Settings of the saving module.
    /// </summary>
    [System.Serializable]
    public class ScopeSaveSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether enabled autoSave
        /// </summary>
        [XmlAttribute]
        public bool AutoSave { get; set; }
    }
}
