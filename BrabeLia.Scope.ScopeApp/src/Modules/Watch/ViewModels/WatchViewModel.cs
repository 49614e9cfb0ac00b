/*
 * Binds a watch panel to a WatchModel and keeps the panel in step with the model and its host. It
 * builds the list of selectable variables and the channel list, runs reads and writes on
 * background tasks, and offers commands that change the format, the read/write marks or the
 * variable of a set of selected channels. The constructor creates the model and subscribes to the
 * host's ProjectChanged, Connected and Disconnected events, and Dispose removes those handlers and
 * disposes the model. Host events rebuild the collections and re-check which commands are
 * available. The view's channel collection is a copy of model.Channels, and only item replacements
 * in it are copied back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Common.Models;
using BrabeLia.Scope.ScopeApp.Modules.Watch.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;

namespace BrabeLia.Scope.ScopeApp.Modules.Watch.ViewModels
{
    public class WatchViewModel : ViewModelBase, IDisposable
    {
        #region Fields

        /// <summary>
        /// Holds the channels, the auto-read settings and the host; every host subscription is
        /// reached through model.Host, so this must be set before any handler is attached.
        /// </summary>
        private WatchModel model;
        private ObservableCollection<ScopeExtendedVariableInfo> variableInfos;
        private ObservableCollection<WatchChannel> channels;

        #endregion

        #region Commands

        private RelayCommand writeCommand;
        /// <summary>
        /// The last write started by ExecuteWrite, or null before the first one; CanExecuteWrite
        /// reads it so a second write cannot start until this one has completed.
        /// </summary>
        private Task writeTask;

        private RelayCommand readCommand;
        /// <summary>
        /// The last read started by ExecuteRead, or null before the first one; CanExecuteRead uses
        /// it the same way writeTask is used for writes.
        /// </summary>
        private Task readTask;

        private RelayCommand<IEnumerable> clearChannelsCommand;
        private RelayCommand<IEnumerable> markChannelsAsReadCommand;
        private RelayCommand<IEnumerable> unmarkChannelsAsReadCommand;
        private RelayCommand<IEnumerable> markChannelsAsWriteCommand;
        private RelayCommand<IEnumerable> unmarkChannelsAsWriteCommand;
        private RelayCommand<IEnumerable> setChannelsFormatToDecimalCommand;
        private RelayCommand<IEnumerable> setChannelsFormatToBinaryCommand;
        private RelayCommand<IEnumerable> setChannelsFormatToHexadecimalCommand;

        /// <summary>
        /// Lets the view ask every selection-based command to re-check its CanExecute, because
        /// those results depend on the channel set passed in, not on state held here.
        /// </summary>
        private RelayCommand raiseCanExecuteChangedCommand;

        #endregion

        #region Properties

        public ObservableCollection<ScopeExtendedVariableInfo> VariableInfos
        {
            get { return variableInfos; }
            private set { Set(ref variableInfos, value); }
        }

        public ObservableCollection<WatchChannel> Channels
        {
            get { return channels; }
            private set { Set(ref channels, value); }
        }

        /// <summary>
        /// Reads and writes through to the model. On a change it also re-checks ReadCommand,
        /// because CanExecuteRead disables manual reads while auto-read is on.
        /// </summary>
        public bool AllowAutoRead
        {
            get { return model.AllowAutoRead; }
            set
            {
                if (model.AllowAutoRead != value)
                {
                    model.AllowAutoRead = value;
                    RaisePropertyChanged("AllowAutoRead");
                    ReadCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Takes values such as those in AutoReadPeriodSource, for example 100 for the "0.1s"
        /// entry; unlike AllowAutoRead, it forwards the value and raises PropertyChanged even when
        /// nothing changed.
        /// </summary>
        public int AutoReadPeriod
        {
            get { return model.AutoReadPeriod; }
            set
            {
                model.AutoReadPeriod = value;
                RaisePropertyChanged("AutoReadPeriod");
            }
        }

        #endregion

        #region Constructors, Dispose

        /// <summary>
        /// Passes false, so finalization only sets IsDisposed; the model and the host handlers are
        /// touched only from an explicit Dispose call.
        /// </summary>
        ~WatchViewModel()
        {
            Dispose(false);
        }

        /// <summary>
        /// After a full cleanup there is nothing left for the finalizer to do, so finalization is
        /// suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed { get; private set; }

        protected virtual void Dispose(bool disposing)
        {
            // A repeated call returns at once, so model.Dispose and the unsubscriptions run at
            // most once.
            if (IsDisposed)
                return;

            if (disposing)
            {
                model.Dispose();
                model.Host.ProjectChanged -= Host_ProjectChanged;
                model.Host.Connected -= Host_Connected;
                model.Host.Disconnected -= Host_Disconnected;
            }

            IsDisposed = true;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The model has to exist first because the host is reached only through model.Host.
        /// UpdateCollections then fills VariableInfos and Channels, so bindings have data before
        /// any host event arrives.
        /// </summary>
        public WatchViewModel(IScopeAppHost host)
        {
            model = new WatchModel(host);
            model.Host.ProjectChanged += Host_ProjectChanged;
            model.Host.Connected += Host_Connected;
            model.Host.Disconnected += Host_Disconnected;
            UpdateCollections();
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// CheckBeginInvokeOnUI runs the lambda directly when already on the UI thread and
        /// otherwise queues it there. Variables are reloaded, and both commands are re-checked
        /// because each requires IsConnected.
        /// </summary>
        private void Host_Connected(object sender, EventArgs e)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    UpdateCollections();
                    ReadCommand.RaiseCanExecuteChanged();
                    WriteCommand.RaiseCanExecuteChanged();
                });
        }

        /// <summary>
        /// Only command availability changes here; the collections are kept, so the channel setup
        /// is still shown while disconnected.
        /// </summary>
        private void Host_Disconnected(object sender, EventArgs e)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    ReadCommand.RaiseCanExecuteChanged();
                    WriteCommand.RaiseCanExecuteChanged();
                });
        }

        /// <summary>
        /// A project change can bring new variables, channels and auto-read settings. The two
        /// auto-read properties read straight from the model with no field here, so they must be
        /// re-announced explicitly.
        /// </summary>
        private void Host_ProjectChanged(object sender, EventArgs e)
        {
            UpdateCollections();
            RaisePropertyChanged("AllowAutoRead");
            RaisePropertyChanged("AutoReadPeriod");
        }

        #endregion

        #region Private/Protected methods

        private void UpdateCollections()
        {
            // EmptyVariableInfo is always first, so any channel can be set to no variable. Only
            // readable or writable variables follow, sorted by ActualName. For example, B
            // (readable), A (writable) and C (neither) give [Empty, A, B].
            VariableInfos =
                new ObservableCollection<ScopeExtendedVariableInfo>(new[]
                    {
                        CommonSettings.EmptyVariableInfo
                    }
                    .Concat(model.Host.CommonSettings.VariableInfos
                               .Where(i => i.Readable || i.Writable)
                               .OrderBy(i => i.ActualName)));

            // A new copy of the model's channels replaces the old collection; subscribing to it is
            // what carries later replacements back to model.Channels.
            Channels = new ObservableCollection<WatchChannel>(model.Channels);
            Channels.CollectionChanged += Channels_CollectionChanged;
        }

        private void Channels_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only Replace is mirrored. For example, replacing item 2 in the view stores
            // NewItems[0] at model.Channels[2]; the as cast stores null if that item is not a
            // WatchChannel.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace)
            {
                // Zamiana elementów kolekcji nie znajduje odzwierciedlenia w zachowaniu kolekcji w oryginalnej postaci. 
                // Dlatego nie mogąc podpiąć się do zdarzeń AddChannel, RemoveChannel, Move wkleiłem poniższy kod.
                // Chodzi o to żeby w obiekcie model.Channels wszystko było zgodnie z obiektem View.Channels.
                model.Channels[e.NewStartingIndex] = e.NewItems[0] as WatchChannel;
            }
        }

        #endregion

        #region Write command

        public RelayCommand WriteCommand
        {
            get
            {
                // Created on first access and then reused, so bindings and the
                // RaiseCanExecuteChanged calls all refer to the same instance.
                return writeCommand ?? (writeCommand = new RelayCommand(
                    ExecuteWrite,
                    CanExecuteWrite));
            }
        }

        /// <summary>
        /// writeTask is stored before the first RaiseCanExecuteChanged, so CanExecuteWrite sees an
        /// unfinished task and disables the command. The second call, after the await, enables it
        /// again.
        /// </summary>
        private async void ExecuteWrite()
        {
            writeTask = Task.Run(() => model.Write());
            WriteCommand.RaiseCanExecuteChanged();
            await writeTask;
            WriteCommand.RaiseCanExecuteChanged();
        }

        private bool CanExecuteWrite()
        {
            // Allowed only while connected and when no write task is waiting or running.
            return model.Host.IsConnected && (writeTask == null || writeTask.IsCompleted);
        }

        #endregion

        #region Read command

        public RelayCommand ReadCommand
        {
            get
            {
                return readCommand ?? (readCommand = new RelayCommand(
                    ExecuteRead,
                    CanExecuteRead));
            }
        }

        /// <summary>
        /// Same order as ExecuteWrite: the task is stored first so that the button is disabled
        /// while model.Read runs and enabled again once it completes.
        /// </summary>
        private async void ExecuteRead()
        {
            readTask = Task.Run(() => model.Read());
            ReadCommand.RaiseCanExecuteChanged();
            await readTask;
            ReadCommand.RaiseCanExecuteChanged();
        }

        private bool CanExecuteRead()
        {
            // Manual read is off while auto-read is on, while disconnected, or while a previous
            // read is waiting or running.
            return model.Host.IsConnected && !model.AllowAutoRead && (readTask == null || readTask.IsCompleted);
        }

        #endregion

        #region SetChannelsFormat command

        public RelayCommand<IEnumerable> SetChannelsFormatToDecimalCommand
        {
            get
            {
                return setChannelsFormatToDecimalCommand ?? (setChannelsFormatToDecimalCommand = new RelayCommand<IEnumerable>(
                    ExecuteSetChannelsFormatToDecimalCommand,
                    CanExecuteSetChannelsFormatToDecimalCommand));
            }
        }

        private void ExecuteSetChannelsFormatToDecimalCommand(IEnumerable channels)
        {
            // Decimal is set on every channel, including Float and empty ones, whereas Binary and
            // Hexadecimal skip those; each element is cast to WatchChannel.
            foreach (WatchChannel c in channels)
                c.Format = WatchValueFormat.Decimal;
        }

        private bool CanExecuteSetChannelsFormatToDecimalCommand(IEnumerable channels)
        {
            return channels != null;
        }

        public RelayCommand<IEnumerable> SetChannelsFormatToBinaryCommand
        {
            get
            {
                return setChannelsFormatToBinaryCommand ?? (setChannelsFormatToBinaryCommand = new RelayCommand<IEnumerable>(
                    ExecuteSetChannelsFormatToBinaryCommand,
                    CanExecuteSetChannelsFormatToBinaryCommand));
            }
        }

        private void ExecuteSetChannelsFormatToBinaryCommand(IEnumerable channels)
        {
            // Channels that IsFormattableChannel rejects keep their current format.
            foreach (WatchChannel c in channels)
                if (IsFormattableChannel(c))
                    c.Format = WatchValueFormat.Binary;
        }

        private bool CanExecuteSetChannelsFormatToBinaryCommand(IEnumerable channels)
        {
            // Enabled when at least one channel is formattable. All over an empty set is true, so
            // an empty selection disables the command. For example, [Float, Int16] gives All =
            // false, so the command is enabled.
            return channels != null && !channels.Cast<WatchChannel>().All(c => !IsFormattableChannel(c));
        }

        public RelayCommand<IEnumerable> SetChannelsFormatToHexadecimalCommand
        {
            get
            {
                return setChannelsFormatToHexadecimalCommand ?? (setChannelsFormatToHexadecimalCommand = new RelayCommand<IEnumerable>(
                    ExecuteSetChannelsFormatToHexadecimalCommand,
                    CanExecuteSetChannelsFormatToHexadecimalCommand));
            }
        }

        private void ExecuteSetChannelsFormatToHexadecimalCommand(IEnumerable channels)
        {
            foreach (WatchChannel c in channels)
                if (IsFormattableChannel(c))
                    c.Format = WatchValueFormat.Hexadecimal;
        }

        private bool CanExecuteSetChannelsFormatToHexadecimalCommand(IEnumerable channels)
        {
            // Same rule as the binary command: a null set, an empty set or a set with only Float
            // and empty channels disables it.
            return channels != null && !channels.Cast<WatchChannel>().All(c => !IsFormattableChannel(c));
        }

        #endregion

        #region ClearChannels command

        public RelayCommand<IEnumerable> ClearChannelsCommand
        {
            get
            {
                return clearChannelsCommand ?? (clearChannelsCommand = new RelayCommand<IEnumerable>(
                    ExecuteClearChannels,
                    CanExecuteClearChannels));
            }
        }

        private void ExecuteClearChannels(IEnumerable channels)
        {
            foreach (WatchChannel c in channels)
            {
                // Assigning EmptyVariableInfo to a channel that already holds it would not be a
                // change; going through null first makes the second assignment always differ.
                c.VariableInfo = null; // To ensure refresh
                c.VariableInfo = CommonSettings.EmptyVariableInfo;
            }
        }

        private bool CanExecuteClearChannels(IEnumerable channels)
        {
            return channels != null;
        }

        #endregion

        #region MarkChannelsAsRead command

        /// <summary>
        /// The mark and unmark commands only set a flag on each passed channel; an empty set is
        /// allowed and changes nothing, and only null disables them.
        /// </summary>
        public RelayCommand<IEnumerable> MarkChannelsAsReadCommand
        {
            get
            {
                return markChannelsAsReadCommand ?? (markChannelsAsReadCommand = new RelayCommand<IEnumerable>(
                    ExecuteMarkChannelsAsReadCommand,
                    CanExecuteMarkChannelsAsReadCommand));
            }
        }

        private void ExecuteMarkChannelsAsReadCommand(IEnumerable channels)
        {
            foreach (WatchChannel c in channels)
            {
                c.IsSelectedToRead = true;
            }
        }

        private bool CanExecuteMarkChannelsAsReadCommand(IEnumerable channels)
        {
            return channels != null;
        }

        #endregion

        #region UnmarkChannelsAsRead command

        public RelayCommand<IEnumerable> UnmarkChannelsAsReadCommand
        {
            get
            {
                return unmarkChannelsAsReadCommand ?? (unmarkChannelsAsReadCommand = new RelayCommand<IEnumerable>(
                    ExecuteUnmarkChannelsAsReadCommand,
                    CanExecuteUnmarkChannelsAsReadCommand));
            }
        }

        private void ExecuteUnmarkChannelsAsReadCommand(IEnumerable channels)
        {
            foreach (WatchChannel c in channels)
                c.IsSelectedToRead = false;
        }

        private bool CanExecuteUnmarkChannelsAsReadCommand(IEnumerable channels)
        {
            return channels != null;
        }

        #endregion

        #region MarkChannelsAsWrite command

        public RelayCommand<IEnumerable> MarkChannelsAsWriteCommand
        {
            get
            {
                return markChannelsAsWriteCommand ?? (markChannelsAsWriteCommand = new RelayCommand<IEnumerable>(
                    ExecuteMarkChannelsAsWriteCommand,
                    CanExecuteMarkChannelsAsWriteCommand));
            }
        }

        private void ExecuteMarkChannelsAsWriteCommand(IEnumerable channels)
        {
            foreach (WatchChannel c in channels)
            {
                c.IsSelectedToWrite = true;
            }
        }

        private bool CanExecuteMarkChannelsAsWriteCommand(IEnumerable channels)
        {
            return channels != null;
        }

        #endregion

        #region UnmarkChannelsAsWrite command

        public RelayCommand<IEnumerable> UnmarkChannelsAsWriteCommand
        {
            get
            {
                return unmarkChannelsAsWriteCommand ?? (unmarkChannelsAsWriteCommand = new RelayCommand<IEnumerable>(
                    ExecuteUnmarkChannelsAsWriteCommand,
                    CanExecuteUnmarkChannelsAsWriteCommand));
            }
        }

        private void ExecuteUnmarkChannelsAsWriteCommand(IEnumerable channels)
        {
            foreach (WatchChannel c in channels)
                c.IsSelectedToWrite = false;
        }

        private bool CanExecuteUnmarkChannelsAsWriteCommand(IEnumerable channels)
        {
            return channels != null;
        }

        #endregion

        #region RaiseCanExecuteChanged command

        public RelayCommand RaiseCanExecuteChangedCommand
        {
            get
            {
                return raiseCanExecuteChangedCommand ?? (raiseCanExecuteChangedCommand = new RelayCommand(ExecuteRaiseCanExecuteChangedCommand));
            }
        }

        /// <summary>
        /// Re-checks all eight selection-based commands. Read and Write are left out because their
        /// availability depends on the connection and on running tasks, which are re-checked
        /// elsewhere.
        /// </summary>
        private void ExecuteRaiseCanExecuteChangedCommand()
        {
            ClearChannelsCommand.RaiseCanExecuteChanged();
            MarkChannelsAsReadCommand.RaiseCanExecuteChanged();
            UnmarkChannelsAsReadCommand.RaiseCanExecuteChanged();
            MarkChannelsAsWriteCommand.RaiseCanExecuteChanged();
            UnmarkChannelsAsWriteCommand.RaiseCanExecuteChanged();
            SetChannelsFormatToDecimalCommand.RaiseCanExecuteChanged();
            SetChannelsFormatToBinaryCommand.RaiseCanExecuteChanged();
            SetChannelsFormatToHexadecimalCommand.RaiseCanExecuteChanged();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Rejects null channels, channels set to EmptyVariableInfo and Float variables, so binary
        /// and hexadecimal apply only to non-float data.
        /// </summary>
        private static bool IsFormattableChannel(WatchChannel channel)
        {
            return channel != null
                   && channel.VariableInfo != CommonSettings.EmptyVariableInfo
                   && channel.VariableInfo.ActualType != ScopeDataType.Float;
        }

        #endregion

        #region Static

        /// <summary>
        /// Pairs each WatchValueFormat with the short label shown for it.
        /// </summary>
        public static IEnumerable<KeyValuePair<WatchValueFormat, string>> FormatSource
        {
            get { return formatSource; }
        }

        public static IEnumerable<KeyValuePair<string, int>> AutoReadPeriodSource
        {
            get { return autoReadPeriodSource; }
        }

        private static readonly Dictionary<WatchValueFormat, string> formatSource = new Dictionary<WatchValueFormat, string>
        {
            {WatchValueFormat.Binary, "Bin"},
            {WatchValueFormat.Decimal, "Dec"},
            {WatchValueFormat.Hexadecimal, "Hex"}
        };

        /// <summary>
        /// Maps display labels to AutoReadPeriod values. Each value is the seconds in the label
        /// times 1000; for example, "0.5s" maps to 500 and "10s" to 10000.
        /// </summary>
        private static readonly Dictionary<string, int> autoReadPeriodSource = new Dictionary<string, int>
        {
            {"0.1s", 100},
            {"0.2s", 200},
            {"0.5s", 500},
            {"1s", 1000},
            {"2s", 2000},
            {"5s", 5000},
            {"10s", 10000}
        };

        #endregion
    }
}
