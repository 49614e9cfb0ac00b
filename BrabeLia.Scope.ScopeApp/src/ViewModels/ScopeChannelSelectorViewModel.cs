/*
 * Pairs a display label with a channel view model as bindable properties. ToString returns the
 * label, so list controls that render items through ToString show the name rather than the type
 * name.
 */
using GalaSoft.MvvmLight;

namespace BrabeLia.Scope.ScopeApp.ViewModels
{
    public class ScopeChannelSelectorViewModel : ViewModelBase
    {
        private string name;
        private ScopeChannelViewModel channel;

        public string Name
        {
            get { return name; }
            // MvvmLight's Set stores the value and raises PropertyChanged only when it differs
            // from the current one.
            set { Set(ref name, value); }
        }

        public ScopeChannelViewModel Channel
        {
            get { return channel; }
            set { Set(ref channel, value); }
        }

        public ScopeChannelSelectorViewModel(string name, ScopeChannelViewModel channel)
        {
            Name = name;
            Channel = channel;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
