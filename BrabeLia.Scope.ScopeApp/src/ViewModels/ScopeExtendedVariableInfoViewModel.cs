/*
 * Wraps one ScopeExtendedVariableInfo for editing. Each property passes straight through to the
 * info and then raises PropertyChanged under its own name, storing values as given. Relink hands
 * the same info object to every channel whose name matches, so an edit here reaches each of them.
 * Wrapping the shared empty info would change what every unset channel reads.
 */
namespace BrabeLia.Scope.ScopeApp.ViewModels {
    using BrabeLia.Scope.Common;
    using GalaSoft.MvvmLight;

    public class ScopeExtendedVariableInfoViewModel : ViewModelBase {
        private ScopeExtendedVariableInfo info;

        public string Name {
            get { return info.Name; }
            // Channels holding this info now report and serialize the new name, which the next
            // Relink looks up.
            set { info.Name = value; RaisePropertyChanged("Name"); }
        }
        public int Address {
            get { return info.Address; }
            // ScopeModel uses this as the address for box channel setup and for realtime reads.
            set { info.Address = value; RaisePropertyChanged("Address"); }
        }
        public ScopeDataType Type {
            get { return info.Type; }
            set { info.Type = value; RaisePropertyChanged("Type"); }
        }
        public ScopeDataType? ModifiedType {
            get { return info.ModifiedType; }
            set { info.ModifiedType = value; RaisePropertyChanged("ModifiedType"); }
        }
        public double Scale {
            get { return info.Scale; }
            // ScopeModel divides raw readings by this and multiplies the trigger level by it, so a
            // change rescales both at the next setup.
            set { info.Scale = value; RaisePropertyChanged("Scale"); }
        }
        public bool Readable {
            get { return info.Readable; }
            // ScopeModel captures a channel only when this is true and its ActualType is
            // supported; otherwise the channel shows NaN.
            set { info.Readable = value; RaisePropertyChanged("Readable"); }
        }
        public bool Writable {
            get { return info.Writable; }
            set { info.Writable = value; RaisePropertyChanged("Writable"); }
        }
        public double MinValue {
            get { return info.MinValue; }
            set { info.MinValue = value; RaisePropertyChanged("MinValue"); }
        }
        public double MaxValue {
            get { return info.MaxValue; }
            set { info.MaxValue = value; RaisePropertyChanged("MaxValue"); }
        }
        public string Alias {
            get { return info.Alias; }
            set { info.Alias = value; RaisePropertyChanged("Alias"); }
        }
        public string Description {
            get { return info.Description; }
            set { info.Description = value; RaisePropertyChanged("Description"); }
        }

        public ScopeExtendedVariableInfoViewModel(ScopeExtendedVariableInfo info) {
            this.info = info;
        }
    }
}
