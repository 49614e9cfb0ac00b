/*
 * Holds a trigger-source label and integer ID as bindable properties; ToString returns the label
 * for controls that display items through ToString.
 */
using GalaSoft.MvvmLight;

namespace BrabeLia.Scope.ScopeApp.ViewModels
{
    public class ScopeTriggerSourceViewModel : ViewModelBase
    {
        private string name;
        private int id;

        public string Name
        {
            get { return name; }
            set { Set(ref name, value); }
        }

        public int ID
        {
            get { return id; }
            // As with Name, Set raises PropertyChanged only when the new ID differs from the
            // stored one.
            set { Set(ref id, value); }
        }

        public ScopeTriggerSourceViewModel(string name, int id)
        {
            Name = name;
            ID = id;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
