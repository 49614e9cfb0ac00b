namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models
{
    using System.Collections.Generic;
    using System.Linq;
    using BrabeLia.Scope.Common;
    using BrabeLia.Scope.ScopeApp.Common.Models;
    using BrabeLia.Scope.ScopeApp.Modules.Scope.Models.Fft;
    using BrabeLia.Scope.ScopeApp.Modules.Scope.Models.MathChannel;

    /// <summary>
    /// Settings of the <c>ScopeModule</c> saved by user.
    /// </summary>
    [System.Serializable]
    public class ScopeSettings
    {
        /// <summary>
        /// Gets or sets time settings.
        /// </summary>
        public ScopeTimeSettings Time { get; set; }

        /// <summary>
        /// Gets or sets trigger settings.
        /// </summary>
        public ScopeTriggerSettings Trigger { get; set; }

        /// <summary>
        /// Gets or sets the list of channels in the scope.
        /// </summary>
        public List<ScopeChannel> Channels { get; set; }

        /// <summary>
        /// Gets or sets cursor settings.
        /// </summary>
        public ScopeCursorSettings Cursor { get; set; }

        /// <summary>
        /// Gets or sets zoom settings.
        /// </summary>
        public ScopeZoomSettings Zoom { get; set; }

        /// <summary>
        /// Gets or sets save settings.
        /// </summary>
        public ScopeSaveSettings Save { get; set; }

        /// <summary>
        /// Gets or sets math channel settings.
        /// </summary>
        public ScopeMathSettings Math { get; set; }

        /// <summary>
        /// Gets or sets FFT settings.
        /// </summary>
        public ScopeFftSettings Fft { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScopeSettings"/> class.
        /// </summary>
        public ScopeSettings()
        {
            // Every section starts non-null so a fresh instance can be saved or bound without null
            // checks; a deserialized instance may still overwrite these.
            this.Time = new ScopeTimeSettings();
            this.Trigger = new ScopeTriggerSettings();
            this.Channels = new List<ScopeChannel>();
            this.Cursor = new ScopeCursorSettings();
            this.Zoom = new ScopeZoomSettings();
            this.Save = new ScopeSaveSettings();
            this.Math = new ScopeMathSettings();
            this.Fft = new ScopeFftSettings();
        }

        /// <summary>
        /// Rebuilds links between new list of <see cref="ScopeExtendedVariableInfo"/> and the scope channels.
        /// </summary>
        /// <param name="infos">New list of <see cref="ScopeExtendedVariableInfo"/>.</param>
        public void Relink(IEnumerable<ScopeExtendedVariableInfo> infos)
        {
            // Channels are matched to variables by name, not position, so reordering the new
            // variable list keeps each channel on its variable.
            foreach (ScopeChannel channel in this.Channels) {
                // A name missing from the new list links to the shared empty info instead of null,
                // so the channel stays in the list and later code need not test for null.
                channel.VariableInfo = infos.FirstOrDefault(i => i.Name == channel.VariableName) ??
                                       CommonSettings.EmptyVariableInfo;
            }

            ScopeUserAppSettings userApp = ScopeUserAppSettings.Current;
            // User display settings pair with channels by index, not by name, so reordering
            // Channels moves each channel onto a different saved entry.
            for (int i = 0; i < this.Channels.Count; i++) {
                if (i < userApp.Channels.Count) {
                    this.Channels[i].UserAppSettings = userApp.Channels[i];
                } else {
                            // Channels beyond the saved list keep their own settings and register
                            // them in the shared list, so both lists end at least Channels.Count
                            // long; extra saved entries are left in place.
                            userApp.Channels.Add(this.Channels[i].UserAppSettings);
                }
            }
        }
    }
}
