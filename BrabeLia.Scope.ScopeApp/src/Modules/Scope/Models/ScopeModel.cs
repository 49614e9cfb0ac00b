/*
 * Runs the scope for one host and keeps three things: the editable Settings, BufferedSettings (a
 * copy matching the shown data), and two wave buffers that are swapped to publish results. Run
 * starts a worker that does either triggered buffer captures or a per-period realtime ring. Both
 * poll the flags set by RequestStop and RequestSetUp, and re-copy Settings on a setup request.
 * Host events keep channel counts in step with the device and reset the data on a project change,
 * under waveDataLock. LoadWaveData enters a viewer mode that blocks Run and these updates until
 * ExitViewerMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.Devices.ScopeBox;
using System.Threading.Tasks;
using BrabeLia.Scope.ScopeApp.Common.Models;
using BrabeLia.Scope.ScopeApp.Helpers;
using GalaSoft.MvvmLight;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models {
    /// <summary>
    /// Captures on a worker thread that Run starts and publishes finished waveforms by swapping
    /// between two buffers, so WaveData is never cleared while it is shown.
    /// </summary>
    public class ScopeModel : ObservableObject, IDisposable {
        public IScopeAppHost Host { get; private set; }

        /// <summary>
        /// Set by LoadWaveData. While true, Run does nothing and connect or project events leave
        /// Settings and the data alone.
        /// </summary>
        private bool isViewerMode;
        public bool IsViewerMode {
            get { return isViewerMode; }
            private set {
                Set(() => IsViewerMode, ref isViewerMode, value);
            }
        }

        /// <summary>
        /// Read from the global ScopeUserAppSettings.Current each time, not held per model.
        /// </summary>
        public ScopeUserAppSettings UserAppSettings {
            get { return ScopeUserAppSettings.Current; }
        }

        private ScopeSettings settings = new ScopeSettings();
        /// <summary>
        /// The project's settings, kept while viewer mode shows a file's settings, so
        /// ExitViewerMode can restore them. Project changes update it even in viewer mode.
        /// </summary>
        private ScopeSettings backupSettings;

        /// <summary>
        /// The live, editable settings. Capture loops work on a copy taken at setup, so edits reach
        /// a running capture only after RequestSetUp.
        /// </summary>
        public ScopeSettings Settings {
            get { return settings; }
            private set {
                Set(() => Settings, ref settings, value);
            }
        }

        /// <summary>
        /// The settings the shown WaveData was captured with. Workers assign the field under
        /// waveDataLock and raise its change after leaving the lock.
        /// </summary>
        private ScopeSettings bufferedSettings = new ScopeSettings();
        public ScopeSettings BufferedSettings {
            get { return bufferedSettings; }
            private set {
                Set(() => BufferedSettings, ref bufferedSettings, value);
            }
        }

        private ScopeRunStatus scopeRunStatus;
        /// <summary>
        /// Set from the worker thread, so its change notifications arrive on that thread.
        /// </summary>
        public ScopeRunStatus RunStatus {
            get { return scopeRunStatus; }
            private set {
                Set(() => RunStatus, ref scopeRunStatus, value);
            }
        }

        private bool isRunning;
        public bool IsRunning {
            get { return isRunning; }
            private set {
                Set(() => IsRunning, ref isRunning, value);
            }
        }

        private string error;
        public string Error {
            get { return error; }
            private set {
                Set(() => Error, ref error, value);
            }
        }

        /// <summary>
        /// Written by callers and polled by the worker between steps. A stop ends the loop at the
        /// next check; a setup makes the loop copy Settings and start over.
        /// </summary>
        private bool isRequestedSetUp;
        private bool isRequestedStop;

        /// <summary>
        /// The two buffers WaveData alternates between, each holding one list per device channel.
        /// The hidden one is filled while the other is shown.
        /// </summary>
        private List<List<double>> waveDataBuffer1 = new List<List<double>>();
        private List<List<double>> waveDataBuffer2 = new List<List<double>>();
        /// <summary>
        /// Held while the capture fills and publishes a buffer and while a project change resets
        /// them, so a capture never publishes over the reset. Nothing raises events under it.
        /// </summary>
        private readonly object waveDataLock = new object();
        private List<List<double>> waveData;
        /// <summary>
        /// Buffer captures replace it with the other buffer. Realtime runs write samples into the
        /// shown lists in place.
        /// </summary>
        public List<List<double>> WaveData {
            get { return waveData; }
            private set {
                Set(() => WaveData, ref waveData, value);
            }
        }

        /// <summary>
        /// Index of the oldest sample in WaveData; a realtime run writes there and moves it on
        /// round the record, a buffer capture keeps it at 0.
        /// </summary>
        private int waveDataRingIndex;
        public int WaveDataRingIndex {
            get { return waveDataRingIndex; }
            private set {
                Set(() => WaveDataRingIndex, ref waveDataRingIndex, value);
            }
        }

        /// <summary>
        /// Settings and backupSettings start as the same project object. The wave buffers hold no
        /// channel lists until AdjustChannelCount runs on a connect or project change.
        /// </summary>
        public ScopeModel(IScopeAppHost host) {
            WaveData = waveDataBuffer1;
            this.Host = host;
            this.Settings = host.ProjectSettings.GetSettings<ScopeSettings>();
            this.backupSettings = Settings;
            BufferedSettings = Copy.DeepCopy(Settings);

            Host.Connected += Host_Connected;
            Host.Disconnected += Host_Disconnected;
            Host.ProjectChanged += Host_ProjectChanged;
        }

        /// <summary>
        /// Only requests the stop; a running worker ends at its next flag check, after the events
        /// have been detached.
        /// </summary>
        public void Dispose() {
            RequestStop();
            Host.Connected -= Host_Connected;
            Host.Disconnected -= Host_Disconnected;
            Host.ProjectChanged -= Host_ProjectChanged;
        }

        private void Host_Connected(object sender, EventArgs e) {
            // Viewer mode keeps the loaded file's channel layout.
            if (IsViewerMode) return;

            AdjustChannelCount();
        }

        private void Host_Disconnected(object sender, EventArgs e) {
        }

        /// <summary>
        /// Stops the run first, then always records the new project settings for ExitViewerMode.
        /// Outside viewer mode it also shows them, resizes channels when connected, and publishes
        /// an emptied buffer with a fresh settings copy.
        /// </summary>
        private void Host_ProjectChanged(object sender, EventArgs e) {
            RequestStop();

            backupSettings = Host.ProjectSettings.GetSettings<ScopeSettings>();
            if (IsViewerMode) return;

            Settings = backupSettings;
            // A capture already holding the lock publishes first. One taking it later sees
            // isRequestedStop and leaves without publishing. Fields are assigned directly, and
            // events are raised only after release.
            lock (waveDataLock) {
                if (Host.IsConnected) {
                    AdjustChannelCount();
                }

                // Clears the hidden buffer, not the shown one, so a view still drawing WaveData
                // keeps intact lists until the swap.
                var nextData = waveData != waveDataBuffer1 ? waveDataBuffer1 : waveDataBuffer2;
                foreach (var data in nextData) {
                    data.Clear();
                }

                bufferedSettings = Copy.DeepCopy(Settings);
                waveData = nextData;
            }
            RaisePropertyChanged(() => BufferedSettings);
            RaisePropertyChanged(() => WaveData);
        }

        /// <summary>
        /// Makes user channel settings, project channels and both wave buffers match the device
        /// channel count. User settings grow first because new channels at index i take
        /// UserAppSettings.Channels[i]. Math channels follow the same count, each with its own
        /// variable info, whose name is its formula.
        /// </summary>
        private void AdjustChannelCount() {
            int channels = Host.ScopeInfo.MaxWaveChannelCount;
            if (UserAppSettings.Channels.Count < channels) {
                // Only grows: user entries beyond the device count are kept, so they are still
                // there for a device with more channels.
                UserAppSettings.Channels.AddRange(Enumerable.Range(0, channels - UserAppSettings.Channels.Count).Select(_ => new ScopeChannelUserAppSettings()));
            }
            if (Settings.Channels.Count > channels) {
                Settings.Channels.RemoveRange(channels, Settings.Channels.Count - channels);
            }
            else if (Settings.Channels.Count < channels) {
                // Example: with 2 project channels and 4 device channels, Range(2, 2) creates
                // channels 2 and 3, bound to user entries 2 and 3 that the step above guarantees
                // exist.
                Settings.Channels.AddRange(Enumerable.Range(Settings.Channels.Count, channels - Settings.Channels.Count).Select(i => new ScopeChannel(CommonSettings.EmptyVariableInfo) { UserAppSettings = UserAppSettings.Channels[i] }));
            }
            if (Settings.Math.Channels.Count > channels) {
                Settings.Math.Channels.RemoveRange(channels, Settings.Math.Channels.Count - channels);
            }
            else if (Settings.Math.Channels.Count < channels) {
                Settings.Math.Channels.AddRange(Enumerable.Range(0, channels - Settings.Math.Channels.Count).Select(_ => new ScopeChannel(new ScopeExtendedVariableInfo())));
            }
            // Both buffers are only ever resized together here, so buffer 1's count decides for
            // both.
            if (waveDataBuffer1.Count > channels) {
                waveDataBuffer1.RemoveRange(channels, waveDataBuffer1.Count - channels);
                waveDataBuffer2.RemoveRange(channels, waveDataBuffer2.Count - channels);
            }
            else if (waveDataBuffer1.Count < channels) {
                waveDataBuffer1.AddRange(Enumerable.Range(0, channels - waveDataBuffer1.Count).Select(_ => new List<double>()));
                waveDataBuffer2.AddRange(Enumerable.Range(0, channels - waveDataBuffer2.Count).Select(_ => new List<double>()));
            }
        }

        /// <summary>
        /// Only raises the flag; the current step may still finish before the worker stops.
        /// </summary>
        public void RequestStop() {
            isRequestedStop = true;
        }

        /// <summary>
        /// Makes a running worker copy Settings again. In buffer mode it reconfigures the box
        /// before the next capture; in realtime mode it starts a new, empty ring.
        /// </summary>
        public void RequestSetUp() {
            isRequestedSetUp = true;
        }

        /// <summary>
        /// Starts the capture on a worker thread and returns; IsRunning stays true until it is
        /// stopped, disconnected, or a Single-mode capture finishes. Setting isRequestedSetUp here
        /// applies Settings to the device on the first pass.
        /// </summary>
        public void Run() {
            if (IsViewerMode) return;

            // Clears any stop request left from before, then sets up on the first pass.
            isRequestedStop = false;
            isRequestedSetUp = true;
            IsRunning = true;

            // The mode is read once when the worker starts, so switching between realtime and
            // buffer needs a new Run.
            Task.Factory.StartNew(() => {
                if (Settings.Time.Mode == ScopeTimeMode.Realtime) {
                    RunRealtime();
                }
                else {
                    RunBuffer();
                }

                // Flags are reset after the loop, so a request made while the run was ending does
                // not carry into the next Run.
                isRequestedStop = false;
                isRequestedSetUp = false;
                IsRunning = false;
                RunStatus = ScopeRunStatus.Stop;

                GC.Collect();
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Repeats configure, arm, poll, read and publish. The flag checks between steps let a stop
        /// end the loop, and a setup request restart from the top, where the box is stopped and
        /// reconfigured. An exception shows as Error, waits 100 ms and forces a fresh setup.
        /// </summary>
        private void RunBuffer() {
            // A local copy that shadows the field. It becomes BufferedSettings only when data
            // captured with it is published.
            var bufferedSettings = Copy.DeepCopy(Settings);
            WaveDataRingIndex = 0;
            while (true) {
                try {
                    if (!Host.IsConnected) break;
                    if (isRequestedStop) break;

                    // Stopped on every pass, before reconfiguring or re-arming.
                    Host.ScopeBox.StopScope();

                    if (isRequestedSetUp) {
                        isRequestedSetUp = false;
                        RunStatus = ScopeRunStatus.Configuring;
                        bufferedSettings = Copy.DeepCopy(Settings);
                        SetScopeSettings(Host.ScopeBox, Host.CpuInfo, bufferedSettings);
                    }

                    if (isRequestedStop) break;
                    // A setup requested during configuration is applied before arming.
                    if (isRequestedSetUp) continue;

                    Host.ScopeBox.StartScope();

                    ScopeStatus scopeStatus;
                    // Polls every 10 ms until the box reports Measured. ScopeStatus.Error only
                    // sets RunStatus and polling goes on; statuses not listed keep the last
                    // RunStatus.
                    do {
                        if (isRequestedStop || isRequestedSetUp) break;

                        Thread.Sleep(10);

                        scopeStatus = Host.ScopeBox.GetScopeStatus();

                        RunStatus =
                              scopeStatus == ScopeStatus.PreTrigger     ? ScopeRunStatus.PreTrigger
                            : scopeStatus == ScopeStatus.WaitingTrigger ? ScopeRunStatus.WaitingTrigger
                            : scopeStatus == ScopeStatus.PostTrigger    ? ScopeRunStatus.PostTrigger
                            : scopeStatus == ScopeStatus.Error          ? ScopeRunStatus.Error
                            :                                             RunStatus;
                    } while (scopeStatus != ScopeStatus.Measured);

                    if (isRequestedStop) break;
                    if (isRequestedSetUp) continue;

                    RunStatus = ScopeRunStatus.Transferring;

                    // The Select and Range sequences added here are lazy. Scaling and the NaN fill
                    // run when AddRange copies them under the lock.
                    var datas = new List<IEnumerable<double>>(bufferedSettings.Channels.Count);
                    // The box holds the capturable channels in the slots SetScopeSettings gave
                    // them, counted over the capturable channels only.
                    int slot = 0;
                    for (int i = 0; i < bufferedSettings.Channels.Count; i++) {
                        if (isRequestedStop || isRequestedSetUp) break;

                        var channel = bufferedSettings.Channels[i];

                        // Example: with channels readable, unreadable, readable, the first and
                        // third read slots 0 and 1, and the second gets NaNs so column c still
                        // matches channel c.
                        if (channel.VariableInfo.Readable && Host.CpuInfo.SupportedWaveDataTypes.Contains(channel.VariableInfo.ActualType)) {
                            var waveData = Host.ScopeBox.GetScopeData(slot++, 0, bufferedSettings.Time.RecordLength);
                            // Raw values are divided by Scale, so raw 250 with Scale 100 shows as
                            // 2.5.
                            datas.Add(waveData.Select(v => v / channel.VariableInfo.Scale));
                        }
                        else {
                            var blank = Enumerable.Range(0, bufferedSettings.Time.RecordLength).Select(_ => double.NaN);
                            datas.Add(blank);
                        }
                    }
                    if (isRequestedStop) break;
                    if (isRequestedSetUp) continue;

                    // Fills the hidden buffer, then publishes it by assigning WaveData, so the
                    // view only ever sees complete captures. A stop requested by a project
                    // change before the lock is taken ends the run without publishing.
                    List<List<double>> nextData;
                    lock (waveDataLock) {
                        if (isRequestedStop) break;
                        nextData = waveData != waveDataBuffer1 ? waveDataBuffer1 : waveDataBuffer2;
                        for (int c = 0; c < bufferedSettings.Channels.Count; c++) {
                            var channel = bufferedSettings.Channels[c];
                            var data = nextData[c];
                            data.Clear();
                            if (data.Capacity < bufferedSettings.Time.RecordLength || data.Capacity > bufferedSettings.Time.RecordLength / 16) {
                                data.Capacity = bufferedSettings.Time.RecordLength;
                            }
                            data.AddRange(datas[c]);
                        }
                        datas.Clear();

                        if (bufferedSettings != null) {
                            this.bufferedSettings = bufferedSettings;
                        }
                        // Assigning the field rather than the property keeps events out of the
                        // lock; they are raised just below.
                        waveData = nextData;
                    }

                    Error = null;
                    RaisePropertyChanged(() => BufferedSettings);
                    RaisePropertyChanged(() => WaveData);

                    // Single trigger mode stops after one completed capture, also when its
                    // autosave fails: the catch then loops back to the stop check.
                    if (bufferedSettings.Trigger.Mode == TriggerMode.Single) isRequestedStop = true;

                    if (bufferedSettings.Save.AutoSave) {
                        ScopeWaveData.Save(string.Empty, new ScopeWaveData(bufferedSettings, nextData));
                    }

                    if (isRequestedStop) break;
                }
                catch (Exception e) {
                    // A failed step is retried after 100 ms with a full setup. The loop leaves
                    // only on a stop or a disconnect.
                    Error = e.Message;
                    RunStatus = ScopeRunStatus.Error;
                    Thread.Sleep(100);
                    isRequestedSetUp = true;
                }
            }
        }

        /// <summary>
        /// Every sampling period reads each channel's value and writes it at WaveDataRingIndex,
        /// the oldest sample, then moves the index on round the record. A setup request starts a
        /// new, empty record with the current Settings; each full round is published as WaveData.
        /// </summary>
        private void RunRealtime() {
            // Run always sets isRequestedSetUp, so the first pass replaces this copy and builds a
            // new ring.
            var bufferedSettings = Copy.DeepCopy(Settings);
            ScopeWaveLogger logger = null;
            try {
                while (!isRequestedStop && Host.IsConnected) {
                    // Ticks are 100 ns, so microseconds times 10: 100 µs becomes 1000 ticks, 0.1
                    // ms. The wait below sleeps in 10 ms steps.
                    var periodEnd = DateTime.Now.AddTicks(bufferedSettings.Time.SamplingPeriodMicrosecond * 10L);
                    try {
                        if (isRequestedSetUp) {
                            isRequestedSetUp = false;
                            bufferedSettings = Copy.DeepCopy(Settings);
                            // The old logger is closed first, so records taken with the new
                            // settings never go to it.
                            logger?.Dispose();
                            logger = null;
                            WaveDataRingIndex = 0;
                            // Like a buffer capture, a new ring is neither filled nor published
                            // once a project change has requested the stop.
                            lock (waveDataLock) {
                                // This break leaves the whole run loop; the finally below still
                                // disposes the logger.
                                if (isRequestedStop) break;
                                var nextData = waveData != waveDataBuffer1 ? waveDataBuffer1 : waveDataBuffer2;
                                for (int c = 0; c < bufferedSettings.Channels.Count; c++) {
                                    nextData[c].Clear();
                                    // Each channel starts full of NaN, 101 values for the default
                                    // record, so samples not yet written show as gaps.
                                    nextData[c].AddRange(Enumerable.Repeat(double.NaN, bufferedSettings.Time.RecordLength));
                                }
                                this.bufferedSettings = bufferedSettings;
                                waveData = nextData;
                            }
                            RaisePropertyChanged(() => BufferedSettings);
                            RaisePropertyChanged(() => WaveData);
                            // Made after the new ring is published, so a failing autosave leaves
                            // the run recording without logging.
                            logger = bufferedSettings.Save.AutoSave ? new ScopeWaveLogger(bufferedSettings) : null;
                        }

                        RunStatus = ScopeRunStatus.Transferring;
                        // One value per channel, divided by Scale as in buffer captures, and NaN
                        // for channels that cannot be read.
                        var record = bufferedSettings.Channels.Select(channel =>
                            channel.VariableInfo.Readable && Host.CpuInfo.SupportedWaveDataTypes.Contains(channel.VariableInfo.ActualType)
                                ? Host.ScopeBox.ReadValue(channel.VariableInfo.Address, channel.VariableInfo.ActualType) / channel.VariableInfo.Scale
                                : double.NaN).ToArray();
                        for (int c = 0; c < record.Length; c++) {
                            // Written into the shown buffer in place, with no lock or event; the
                            // view is told only on full rounds below.
                            WaveData[c][WaveDataRingIndex] = record[c];
                        }
                        logger?.Log(record);
                        Error = null;

                        // Example: with RecordLength 101, index 100 becomes (100 + 1) % 101 = 0,
                        // which marks a full round and publishes WaveData.
                        WaveDataRingIndex = (WaveDataRingIndex + 1) % bufferedSettings.Time.RecordLength;
                        if (WaveDataRingIndex == 0) {
                            RaisePropertyChanged(() => WaveData);
                        }
                    }
                    catch (Exception e) {
                        // Unlike RunBuffer, no new setup is requested; the next period reads again
                        // into the same ring.
                        Error = e.Message;
                        RunStatus = ScopeRunStatus.Error;
                    }

                    // Waits out the period in 10 ms steps but wakes early for a stop or setup
                    // request.
                    while (DateTime.Now < periodEnd && !isRequestedStop && !isRequestedSetUp) {
                        Thread.Sleep(10);
                    }
                }
            }
            finally {
                logger?.Dispose();
            }
        }

        /// <summary>
        /// Pushes one settings copy to the box in this order: sampling time, record length,
        /// pre-trigger count, trigger, then channel slots.
        /// </summary>
        private static void SetScopeSettings(ScopeBox box, CpuInfo cpuInfo, ScopeSettings settings) {
            // Integer division by 10: 100 µs is sent as 10, and 105 also becomes 10.
            box.SetSamplingTime(settings.Time.SamplingPeriodMicrosecond / 10);
            box.SetRecordLength(settings.Time.RecordLength);
            // The record length times the trigger position fraction, truncated: 101 * 0.5 = 50.5
            // gives 50 pre-trigger samples.
            box.SetTriggerPreCount((int)(settings.Time.RecordLength * settings.Trigger.Position));
            // Source is a channel index; an index outside the list gives null, and the level is
            // then sent unscaled with the default data type.
            var channel = settings.Channels.ElementAtOrDefault(settings.Trigger.Source);
            // The level is in displayed units and is multiplied by Scale to match raw values:
            // level 2.5 with Scale 100 is sent as 250.
            box.SetTrigger(source: settings.Trigger.Source, edge: settings.Trigger.Edge, mode: settings.Trigger.Mode, level: settings.Trigger.Level * (channel != null ? channel.VariableInfo.Scale : 1.0), type: channel != null ? channel.VariableInfo.ActualType : default(ScopeDataType));
            int index = 0;
            // Device slot indexes count only channels that can be captured; RunBuffer reads each
            // channel back from the same slot.
            foreach (var c in settings.Channels) {
                if (c.VariableInfo.Readable && cpuInfo.SupportedWaveDataTypes.Contains(c.VariableInfo.ActualType)) {
                    box.SetScopeChannel(index++, c.VariableInfo.ActualType, c.VariableInfo.Address);
                }
            }
        }

        /// <summary>
        /// Writes settings XML to path and samples to path + ".csv".
        /// </summary>
        public void SaveWaveData(string path) {
            // Pairs the shown data with the settings it was captured with, not the live Settings.
            ScopeWaveData.Save(path, new ScopeWaveData(BufferedSettings, WaveData));
        }

        /// <summary>
        /// Shows a file's settings and samples in viewer mode. The loaded lists replace WaveData
        /// without touching the capture buffers, and backupSettings keeps the project's settings
        /// for ExitViewerMode.
        /// </summary>
        public void LoadWaveData(string path) {
            var loaded = ScopeWaveData.Load(path);

            Settings = loaded.Settings;
            BufferedSettings = Copy.DeepCopy(loaded.Settings);
            WaveDataRingIndex = 0;
            WaveData = loaded.WaveData;
            IsViewerMode = true;
        }

        /// <summary>
        /// Restores the project settings, including any project change received while viewing. It
        /// resizes to the device when connected and shows an emptied buffer, dropping the loaded
        /// data.
        /// </summary>
        public void ExitViewerMode() {
            IsViewerMode = false;
            Settings = backupSettings;
            if (Host.IsConnected) {
                AdjustChannelCount();
            }

            var nextData = WaveData != waveDataBuffer1 ? waveDataBuffer1 : waveDataBuffer2;
            foreach (var data in nextData) {
                data.Clear();
            }

            BufferedSettings = Copy.DeepCopy(Settings);
            WaveData = nextData;
        }
    }
}
