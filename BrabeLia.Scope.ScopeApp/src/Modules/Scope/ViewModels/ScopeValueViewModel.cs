/*
 * Holds one oscilloscope channel's readings for the visible range: its label, minimum, maximum,
 * average and two pairs of cursor positions. All of them are bindable properties. Each setter goes
 * through ViewModelBase.Set, which stores the value and raises PropertyChanged only when it
 * differs. The cursor setters also announce the computed differences CursorX12 and CursorY12, so a
 * bound view re-reads them.
 */
using GalaSoft.MvvmLight;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.ViewModels
{
    /// <summary>
    /// Klasa reprezentująca wartości bieżącego widocznego zakresu wyświetlacza oscyloskopowego na kanale.
    /// </summary>
    public class ScopeValueViewModel : ViewModelBase
    {
        #region Private fields

        private ScopeChannelViewModel channel;
        private string label;
        private double min;
        private double max;
        private double average;
        private double cursorX1;
        private double cursorX2;
        private double cursorY1;
        private double cursorY2;

        #endregion

        #region Public properties

        public ScopeChannelViewModel Channel
        {
            get { return channel; }
            set { Set(ref channel, value); }
        }


        public string Label
        {
            get { return label; }
            set { Set(ref label, value); }
        }

        public double Min
        {
            get { return min; }
            set { Set(ref min, value); }
        }

        public double Max
        {
            get { return max; }
            set { Set(ref max, value); }
        }

        public double Average
        {
            get { return average; }
            set { Set(ref average, value); }
        }

        public double CursorX1
        {
            get { return cursorX1; }
            set
            {
                // Set returns true only on a real change, so CursorX12 is re-announced only then.
                // CursorX12 has no field of its own, so without this call a view would keep
                // showing the old difference.
                if (Set(ref cursorX1, value))
                {
                    RaisePropertyChanged("CursorX12");
                }
            }
        }

        public double CursorX2
        {
            get { return cursorX2; }
            set
            {
                if (Set(ref cursorX2, value))
                {
                    RaisePropertyChanged("CursorX12");
                }
            }
        }

        /// <summary>
        /// Computed on each read. For example, CursorX1 = 5 and CursorX2 = 2 give 3, and swapping
        /// them gives -3, so the sign shows which cursor is further right.
        /// </summary>
        public double CursorX12
        {
            get { return CursorX1 - CursorX2; }
        }

        public double CursorY1
        {
            get { return cursorY1; }
            set
            {
                if (Set(ref cursorY1, value))
                {
                    RaisePropertyChanged("CursorY12");
                }
            }
        }

        public double CursorY2
        {
            get { return cursorY2; }
            set
            {
                if (Set(ref cursorY2, value))
                {
                    RaisePropertyChanged("CursorY12");
                }
            }
        }

        /// <summary>
        /// Same rule as CursorX12: CursorY1 = 1.5 and CursorY2 = 0.5 give 1.0, and the sign shows
        /// the order of the cursors.
        /// </summary>
        public double CursorY12
        {
            get { return CursorY1 - CursorY2; }
        }

        #endregion
    }
}
