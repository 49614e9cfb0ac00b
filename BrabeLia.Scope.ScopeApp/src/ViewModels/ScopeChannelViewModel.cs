/*
 * Exposes one ScopeChannel to bindings. Each property reads and writes the wrapped channel
 * directly and then raises its own change notification, so edits land in the channel itself.
 */
namespace BrabeLia.Scope.ScopeApp.ViewModels {
    using System;
    using System.Windows.Media;
    using BrabeLia.Scope.Common;
    using BrabeLia.Scope.ScopeApp.Models.Scope;
    using GalaSoft.MvvmLight;

    public class ScopeChannelViewModel : ViewModelBase {
        private ScopeChannel channel;

        public ScopeExtendedVariableInfo VariableInfo {
            get { return channel.VariableInfo; }
            set { channel.VariableInfo = value; RaisePropertyChanged("VariableInfo"); }
        }

        public double ValuePerDivision {
            get { return channel.ValuePerDivision; }
            // Clamped to 1e-12 to 1e12, so 0 or a negative entry becomes 1e-12 and 5e15 becomes
            // 1e12. The change is raised anyway, so the view reads back the stored value.
            set { channel.ValuePerDivision = Math.Min(Math.Max(value, 1e-12), 1e12); RaisePropertyChanged("ValuePerDivision"); }
        }
        public double Position {
            get { return channel.Position; }
            set { channel.Position = value; RaisePropertyChanged("Position"); }
        }
        public double Offset {
            get { return channel.Offset; }
            set { channel.Offset = value; RaisePropertyChanged("Offset"); }
        }
        public bool Visible {
            get { return channel.Visible; }
            set { channel.Visible = value; RaisePropertyChanged("Visible"); }
        }
        public Color Color {
            get { return channel.Color; }
            // Writes through to the channel's UserAppSettings, so the colour is kept with the user
            // settings rather than in the project XML.
            set { channel.Color = value; RaisePropertyChanged("Color"); }
        }

        public ScopeChannelViewModel(ScopeChannel channel) {
            // The reference is kept, not copied, so this view model and its owner edit the same
            // channel.
            this.channel = channel;
        }
    }
}
