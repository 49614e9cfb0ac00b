/*
 * Holds the values shown for one scope channel: the channel view model it belongs to, a channel
 * number, minimum, maximum and average statistics, and two pairs of cursor positions, all raising
 * change notifications through MvvmLight's Set. The differences CursorX12 and CursorY12 have no
 * backing field and are computed on every read. Each cursor setter therefore raises the matching
 * difference's change, and only when Set reports that the stored value actually changed.
 */
using GalaSoft.MvvmLight;

namespace BrabeLia.Scope.ScopeApp.ViewModels
{
    public class ScopeValueViewModel : ViewModelBase
    {
        private ScopeChannelViewModel channel;
        private int channelNumber;
        private double min;
        private double max;
        private double average;
        private double cursorX1;
        private double cursorX2;
        private double cursorY1;
        private double cursorY2;

        public ScopeChannelViewModel Channel
        {
            get { return this.channel; }
            set { Set(() => Channel, ref channel, value); }
        }

        public int ChannelNumber
        {
            get { return this.channelNumber; }
            set { Set(() => ChannelNumber, ref channelNumber, value); }
        }

        public double Min
        {
            get { return this.min; }
            set { Set(() => Min, ref min, value); }
        }

        public double Max
        {
            get { return this.max; }
            set { Set(() => Max, ref max, value); }
        }

        public double Average
        {
            get { return this.average; }
            set { Set(() => Average, ref average, value); }
        }

        public double CursorX1
        {
            get { return this.cursorX1; }
            set
            {
                // Set returns false when the new value equals the stored one, so assigning the
                // same cursor position raises no redundant CursorX12 notification.
                if (Set(() => CursorX1, ref cursorX1, value))
                {
                    RaisePropertyChanged(() => this.CursorX12);
                }
            }
        }

        public double CursorX2
        {
            get { return this.cursorX2; }
            set
            {
                if (Set(() => CursorX2, ref cursorX2, value))
                {
                    RaisePropertyChanged(() => this.CursorX12);
                }
            }
        }

        /// <summary>
        /// First cursor minus second: X1 = 5.0 and X2 = 2.0 give 3.0, while swapping them gives
        /// -3.0. Bound views refresh only because the X1 and X2 setters raise this property's
        /// change.
        /// </summary>
        public double CursorX12
        {
            get { return this.CursorX1 - this.CursorX2; }
        }

        public double CursorY1
        {
            get { return this.cursorY1; }
            set
            {
                if (Set(() => CursorY1, ref cursorY1, value))
                {
                    RaisePropertyChanged(() => this.CursorY12);
                }
            }
        }

        public double CursorY2
        {
            get { return this.cursorY2; }
            set
            {
                if (Set(() => CursorY2, ref cursorY2, value))
                {
                    RaisePropertyChanged(() => this.CursorY12);
                }
            }
        }

        /// <summary>
        /// Same rule as CursorX12 for the vertical cursors. The value is refreshed in bindings only
        /// through the CursorY1 and CursorY2 setters.
        /// </summary>
        public double CursorY12
        {
            get { return this.CursorY1 - this.CursorY2; }
        }
    }
}
