/*
 * Presents a WatchModel's channels to a view, with the variables a channel can be bound to, the
 * channel list, the auto-read settings, and commands to read, write, clear, mark and format
 * selected channels. The constructor subscribes to the host's Connected and ProjectSettingsChanged
 * events, and both handlers rebuild the two collections as new instances through
 * UpdateCollections. Read and write run the model's calls on a thread-pool task, and the stored
 * task gates CanExecute so another run cannot start while one is pending. The selection commands
 * receive the view's selected items as a non-generic IEnumerable and cast each item to
 * WatchChannel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Models.Host;
using BrabeLia.Scope.ScopeApp.Models.Watch;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace BrabeLia.Scope.ScopeApp.ViewModels
{
    public class WatchViewModel : ViewModelBase
    {
        #region Private fields
        private WatchModel model;
        private ObservableCollection<ScopeExtendedVariableInfo> variableInfos;
        private ObservableCollection<WatchChannel> channels;
        private RelayCommand writeCommand;
        /// <summary>
        /// Last write task started; CanExecuteWrite treats null or completed as idle.
        /// </summary>
        private Task writeTask;
        private RelayCommand readCommand;
        /// <summary>
        /// Last read task started; CanExecuteRead uses it the same way as the write task.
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
        /// Short display label for each value format, exposed through FormatSource as key/value
        /// pairs for binding.
        /// </summary>
        private static readonly Dictionary<WatchValueFormat, string> formatSource = new Dictionary<WatchValueFormat, string>
        {
            { WatchValueFormat.Binary, "Bin" },
            { WatchValueFormat.Decimal, "Dec" },
            { WatchValueFormat.Hexadecimal, "Hex" }
        };
        #endregion

        #region Public properties
        public ObservableCollection<ScopeExtendedVariableInfo> VariableInfos
        {
            get { return this.variableInfos; }
            private set { Set(() => VariableInfos, ref variableInfos, value); }
        }

        public ObservableCollection<WatchChannel> Channels
        {
            get { return this.channels; }
            private set { Set(() => Channels, ref channels, value); }
        }

        /// <summary>
        /// Passes through to the model with no backing field and raises a change on every set, even
        /// an unchanged one. CanExecuteRead also reads this flag, so manual read is refused while
        /// it is true.
        /// </summary>
        public bool AllowAutoRead
        {
            get { return this.model.AllowAutoRead; }
            set
            {
                this.model.AllowAutoRead = value;
                RaisePropertyChanged(() => this.AllowAutoRead);
            }
        }

        /// <summary>
        /// Pass-through to the model; no range check is done here, so whatever the binding supplies
        /// reaches the model.
        /// </summary>
        public int AutoReadPeriod
        {
            get { return this.model.AutoReadPeriod; }
            set
            {
                this.model.AutoReadPeriod = value;
                RaisePropertyChanged(() => this.AutoReadPeriod);
            }
        }

        public static IEnumerable<KeyValuePair<WatchValueFormat, string>> FormatSource
        {
            get { return formatSource; }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// The model's Host must be set before construction, because it is dereferenced at once and
        /// UpdateCollections reads Host.CommonSettings.
        /// </summary>
        public WatchViewModel(WatchModel model)
        {
            this.model = model;
            this.model.Host.ProjectSettingsChanged += Host_ProjectSettingsChanged;
            this.model.Host.Connected += Host_Connected;

            this.UpdateCollections();
        }
        #endregion

        #region Event handlers
        private void Host_Connected(object sender, EventArgs e)
        {
            this.UpdateCollections();
        }

        /// <summary>
        /// After rebuilding the collections, re-raises both auto-read properties so bindings read
        /// them again from the model under the new settings.
        /// </summary>
        private void Host_ProjectSettingsChanged(object sender, ProjectSettingChangedEventArgs e)
        {
            this.UpdateCollections();
            this.RaisePropertyChanged(() => this.AllowAutoRead);
            this.RaisePropertyChanged(() => this.AutoReadPeriod);
        }

        /// <summary>
        /// Builds the variable list with the empty placeholder first, then every readable or
        /// writable variable sorted by ActualName. For example, B readable, A writable and C
        /// neither give [placeholder, A, B]. Channels becomes a copy of model.Channels, so adding
        /// or removing items in it does not reach the model.
        /// </summary>
        private void UpdateCollections()
        {
            ScopeExtendedVariableInfo[] empty = { CommonSettings.EmptyVariableInfo };
            this.VariableInfos = new ObservableCollection<ScopeExtendedVariableInfo>(
                empty.Concat(
                this.model.Host.CommonSettings.VariableInfos.Where(i => i.Readable || i.Writable).OrderBy(i => i.ActualName)));

            this.Channels = new ObservableCollection<WatchChannel>(this.model.Channels);
            // The handler is attached to each newly built collection; the previous collection and
            // its subscription are simply replaced.
            this.Channels.CollectionChanged += Channels_CollectionChanged;
        }

        /// <summary>
        /// Only Replace actions are mirrored into model.Channels, at the same index. Add, Remove,
        /// Move and Reset change only the view-side copy, so the index match holds only while the
        /// two lists keep the same order and length.
        /// </summary>
        private void Channels_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace)
            {
                // The as cast yields null for an item that is not a WatchChannel, and that null is
                // what gets stored in the model.
                this.model.Channels[e.NewStartingIndex] = e.NewItems[0] as WatchChannel;
            }
        }
        #endregion

        #region Write command & handlers
        public RelayCommand WriteCommand
        {
            get
            {
                if (this.writeCommand == null)
                {
                    this.writeCommand = new RelayCommand(ExecuteWrite, CanExecuteWrite);
                }
                return this.writeCommand;
            }
        }

        /// <summary>
        /// The task is stored before awaiting so CanExecuteWrite sees it as pending until it
        /// completes.
        /// </summary>
        private async void ExecuteWrite()
        {
            this.writeTask = Task.Run(() => this.model.Write());
            await this.writeTask;
            // Raised after the task finishes so the view queries CanExecuteWrite again, which now
            // sees a completed task and re-enables the command.
            this.WriteCommand.RaiseCanExecuteChanged();
        }

        private bool CanExecuteWrite()
        {
            // Write is allowed only while connected and when no earlier write task is still
            // waiting or running.
            return this.model.Host.IsConnected &&
                (this.writeTask == null || this.writeTask.IsCompleted);
        }
        #endregion

        #region Read command & handlers
        public RelayCommand ReadCommand
        {
            get
            {
                if (this.readCommand == null)
                {
                    this.readCommand = new RelayCommand(ExecuteRead, CanExecuteRead);
                }
                return this.readCommand;
            }
        }

        /// <summary>
        /// Mirrors ExecuteWrite: the stored task blocks a second read until it completes, then the
        /// command's CanExecute is raised again.
        /// </summary>
        private async void ExecuteRead()
        {
            this.readTask = Task.Run(() => this.model.Read());
            await this.readTask;
            this.ReadCommand.RaiseCanExecuteChanged();
        }

        private bool CanExecuteRead()
        {
            // Manual read is refused while disconnected, while auto-read is on, or while the
            // previous read task has not completed.
            return this.model.Host.IsConnected && !this.model.AllowAutoRead &&
                (this.readTask == null || this.readTask.IsCompleted);
        }
        #endregion

        #region ClearChannels command & handlers
        public RelayCommand<IEnumerable> ClearChannelsCommand
        {
            get
            {
                if (this.clearChannelsCommand == null)
                {
                    this.clearChannelsCommand = new RelayCommand<IEnumerable>(ExecuteClearChannels, CanExecuteClearChannels);
                }
                return this.clearChannelsCommand;
            }
        }

        /// <summary>
        /// foreach casts each item to WatchChannel, so the passed collection must contain only
        /// channels. Assigning null before the placeholder makes the final assignment differ from
        /// the previous value, even for a channel that already held the placeholder.
        /// </summary>
        private void ExecuteClearChannels(IEnumerable channels)
        {
            foreach (WatchChannel channel in channels)
            {
                channel.VariableInfo = null;
                channel.VariableInfo = CommonSettings.EmptyVariableInfo;
            }
        }

        /// <summary>
        /// Null means no selection was passed; an empty collection is accepted and the command
        /// simply does nothing.
        /// </summary>
        private bool CanExecuteClearChannels(IEnumerable channels)
        {
            return channels != null;
        }
        #endregion

        #region MarkChannelsAsRead command & handlers
        public RelayCommand<IEnumerable> MarkChannelsAsReadCommand
        {
            get
            {
                if (this.markChannelsAsReadCommand == null)
                {
                    this.markChannelsAsReadCommand =
                        new RelayCommand<IEnumerable>(ExecuteMarkChannelsAsReadCommand, CanExecuteMarkChannelsAsReadCommand);
                }
                return this.markChannelsAsReadCommand;
            }
        }

        /// <summary>
        /// Sets IsSelectedToRead on every passed channel, including ones holding the empty
        /// placeholder.
        /// </summary>
        private void ExecuteMarkChannelsAsReadCommand(IEnumerable channels)
        {
            foreach (WatchChannel channel in channels)
            {
                channel.IsSelectedToRead = true;
            }
        }

        private bool CanExecuteMarkChannelsAsReadCommand(IEnumerable channels)
        {
            return channels != null;
        }
        #endregion

        #region UnmarkChannelsAsRead command & handlers
        public RelayCommand<IEnumerable> UnmarkChannelsAsReadCommand
        {
            get
            {
                if (this.unmarkChannelsAsReadCommand == null)
                {
                    this.unmarkChannelsAsReadCommand =
                        new RelayCommand<IEnumerable>(ExecuteUnmarkChannelsAsReadCommand, CanExecuteUnmarkChannelsAsReadCommand);
                }
                return this.unmarkChannelsAsReadCommand;
            }
        }

        /// <summary>
        /// Clears IsSelectedToRead on every passed channel without any other check.
        /// </summary>
        private void ExecuteUnmarkChannelsAsReadCommand(IEnumerable channels)
        {
            foreach (WatchChannel channel in channels)
            {
                channel.IsSelectedToRead = false;
            }
        }

        private bool CanExecuteUnmarkChannelsAsReadCommand(IEnumerable channels)
        {
            return channels != null;
        }
        #endregion

        #region MarkChannelsAsWrite command & handlers
        public RelayCommand<IEnumerable> MarkChannelsAsWriteCommand
        {
            get
            {
                if (this.markChannelsAsWriteCommand == null)
                {
                    this.markChannelsAsWriteCommand =
                        new RelayCommand<IEnumerable>(ExecuteMarkChannelsAsWriteCommand, CanExecuteMarkChannelsAsWriteCommand);
                }
                return this.markChannelsAsWriteCommand;
            }
        }

        /// <summary>
        /// Sets IsSelectedToWrite on every passed channel. Unlike the binary and hexadecimal
        /// commands, there is no IsFormattableChannel filter.
        /// </summary>
        private void ExecuteMarkChannelsAsWriteCommand(IEnumerable channels)
        {
            foreach (WatchChannel channel in channels)
            {
                channel.IsSelectedToWrite = true;
            }
        }

        private bool CanExecuteMarkChannelsAsWriteCommand(IEnumerable channels)
        {
            return channels != null;
        }
        #endregion

        #region UnmarkChannelsAsWrite command & handlers
        public RelayCommand<IEnumerable> UnmarkChannelsAsWriteCommand
        {
            get
            {
                if (this.unmarkChannelsAsWriteCommand == null)
                {
                    this.unmarkChannelsAsWriteCommand =
                        new RelayCommand<IEnumerable>(ExecuteUnmarkChannelsAsWriteCommand, CanExecuteUnmarkChannelsAsWriteCommand);
                }
                return this.unmarkChannelsAsWriteCommand;
            }
        }

        /// <summary>
        /// Clears IsSelectedToWrite on every passed channel.
        /// </summary>
        private void ExecuteUnmarkChannelsAsWriteCommand(IEnumerable channels)
        {
            foreach (WatchChannel channel in channels)
            {
                channel.IsSelectedToWrite = false;
            }
        }

        private bool CanExecuteUnmarkChannelsAsWriteCommand(IEnumerable channels)
        {
            return channels != null;
        }
        #endregion

        #region SetChannelsFormatToDecimal command & handlers
        public RelayCommand<IEnumerable> SetChannelsFormatToDecimalCommand
        {
            get
            {
                if (this.setChannelsFormatToDecimalCommand == null)
                {
                    this.setChannelsFormatToDecimalCommand =
                        new RelayCommand<IEnumerable>(ExecuteSetChannelsFormatToDecimalCommand, CanExecuteSetChannelsFormatToDecimalCommand);
                }
                return this.setChannelsFormatToDecimalCommand;
            }
        }

        /// <summary>
        /// Decimal is applied to every channel with no IsFormattableChannel check, so float and
        /// placeholder channels can always be set back to decimal.
        /// </summary>
        private void ExecuteSetChannelsFormatToDecimalCommand(IEnumerable channels)
        {
            foreach (WatchChannel channel in channels)
            {
                channel.Format = WatchValueFormat.Decimal;
            }
        }

        private bool CanExecuteSetChannelsFormatToDecimalCommand(IEnumerable channels)
        {
            return channels != null;
        }
        #endregion

        #region SetChannelsFormatToBinary command & handlers
        public RelayCommand<IEnumerable> SetChannelsFormatToBinaryCommand
        {
            get
            {
                if (this.setChannelsFormatToBinaryCommand == null)
                {
                    this.setChannelsFormatToBinaryCommand =
                        new RelayCommand<IEnumerable>(ExecuteSetChannelsFormatToBinaryCommand, CanExecuteSetChannelsFormatToBinaryCommand);
                }
                return this.setChannelsFormatToBinaryCommand;
            }
        }

        /// <summary>
        /// Non-formattable channels in the selection are skipped silently, while the others switch
        /// to binary.
        /// </summary>
        private void ExecuteSetChannelsFormatToBinaryCommand(IEnumerable channels)
        {
            foreach (WatchChannel channel in channels)
            {
                if (IsFormattableChannel(channel))
                {
                    channel.Format = WatchValueFormat.Binary;
                }
            }
        }

        private bool CanExecuteSetChannelsFormatToBinaryCommand(IEnumerable channels)
        {
            // Enabled when at least one channel is formattable, since !All(not formattable) equals
            // Any(formattable). For example, [float, integer] enables it, while [float,
            // placeholder] or an empty selection disables it, because All is true on an empty
            // sequence.
            return channels != null && !channels.Cast<WatchChannel>().All(c => !IsFormattableChannel(c));
        }
        #endregion

        #region SetChannelsFormatToHexadecimal command & handlers
        public RelayCommand<IEnumerable> SetChannelsFormatToHexadecimalCommand
        {
            get
            {
                if (this.setChannelsFormatToHexadecimalCommand == null)
                {
                    this.setChannelsFormatToHexadecimalCommand =
                        new RelayCommand<IEnumerable>(ExecuteSetChannelsFormatToHexadecimalCommand, CanExecuteSetChannelsFormatToHexadecimalCommand);
                }
                return this.setChannelsFormatToHexadecimalCommand;
            }
        }

        /// <summary>
        /// Same filtering as the binary command: only formattable channels change to hexadecimal.
        /// </summary>
        private void ExecuteSetChannelsFormatToHexadecimalCommand(IEnumerable channels)
        {
            foreach (WatchChannel channel in channels)
            {
                if (IsFormattableChannel(channel))
                {
                    channel.Format = WatchValueFormat.Hexadecimal;
                }
            }
        }

        private bool CanExecuteSetChannelsFormatToHexadecimalCommand(IEnumerable channels)
        {
            // Same rule as the binary command, so both commands are enabled or disabled together
            // for any selection.
            return channels != null && !channels.Cast<WatchChannel>().All(c => !IsFormattableChannel(c));
        }
        #endregion

        /// <summary>
        /// Formattable means the channel is non-null, is not bound to the empty placeholder, and
        /// its variable's ActualType is not Float. Only such channels may take binary or
        /// hexadecimal formats.
        /// </summary>
        private bool IsFormattableChannel(WatchChannel channel)
        {
            return channel != null && channel.VariableInfo != CommonSettings.EmptyVariableInfo &&
                channel.VariableInfo.ActualType != ScopeDataType.Float;
        }
    }
}
