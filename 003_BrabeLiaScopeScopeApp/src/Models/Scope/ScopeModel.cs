using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.Devices.ScopeBox;
using BrabeLia.Scope.ScopeApp.Helpers;
using BrabeLia.Scope.ScopeApp.Models.Host;
using GalaSoft.MvvmLight;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Globalization;

namespace BrabeLia.Scope.ScopeApp.Models.Scope {
    /// <summary>
    /// Captures on the thread that calls Run and publishes finished waveforms by swapping between
    /// two buffers, so WaveData is never cleared while it is shown.
    /// </summary>
    public class ScopeModel : ObservableObject, IGuest {
        public IHost Host { get; set; }

        private bool isViewerMode;
        public bool IsViewerMode {
            get { return isViewerMode; }
            private set {
                Set(() => IsViewerMode, ref isViewerMode, value);
            }
        }

        public ScopeUserAppSettings UserAppSettings {
            get { return Models.Host.UserAppSettings.Current.Scope; }
        }

        private ScopeSettings settings = new ScopeSettings();
        /// <summary>
        /// Project settings to restore on leaving viewer mode; kept current even while a loaded
        /// capture is shown.
        /// </summary>
        private ScopeSettings backupSettings;

        public ScopeSettings Settings {
            get { return settings; }
            private set {
                Set(() => Settings, ref settings, value);
            }
        }

        /// <summary>
        /// Settings that match WaveData; the display should scale with these, not with Settings,
        /// which may have been edited since the capture.
        /// </summary>
        private ScopeSettings bufferdSettings = new ScopeSettings();
        public ScopeSettings BufferdSettings {
            get { return bufferdSettings; }
            private set {
                Set(() => BufferdSettings, ref bufferdSettings, value);
            }
        }

        private ScopeRunStatus scopeRunStatus;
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

        private bool isRequestedSetUp;
        private bool isRequestedStop;

        /// <summary>
        /// The two buffers always hold the same number of lists; AdjustChannelCount resizes both
        /// together.
        /// </summary>
        private List<List<double>> waveDataBuffer1 = new List<List<double>>();
        private List<List<double>> waveDataBuffer2 = new List<List<double>>();
        private List<List<double>> waveData;
        public List<List<double>> WaveData {
            get { return waveData; }
            private set {
                Set(() => WaveData, ref waveData, value);
            }
        }

        public ScopeModel(IHost host, ScopeSettings settings) {
            WaveData = waveDataBuffer1;
            this.Host = host;
            this.Settings = settings;
            this.backupSettings = settings;

            Host.Connected += Host_Connected;
            Host.Disconnected += Host_Disconnected;
            Host.ProjectSettingsChanged += Host_ProjectSettingsChanged;
        }

        private void Host_Connected(object sender, EventArgs e) {
            if (IsViewerMode) return;

            AdjustChannelCount();
        }

        private void Host_Disconnected(object sender, EventArgs e) {
        }

        private void Host_ProjectSettingsChanged(object sender, ProjectSettingChangedEventArgs e) {
            // Stops any capture loop first so it does not keep running with the replaced settings.
            RequestStop();

            backupSettings = e.ProjectSettings.Scope;
            // In viewer mode only the backup is updated; the loaded capture stays on screen.
            if (IsViewerMode) return;

            Settings = e.ProjectSettings.Scope;
            if (Host.IsConnected) {
                AdjustChannelCount();
            }

            // Clears the buffer not on display and swaps it in, so the view gets empty traces for
            // the new settings without touching the published list.
            var nextData = WaveData != waveDataBuffer1 ? waveDataBuffer1 : waveDataBuffer2;
            foreach (var data in nextData) {
                data.Clear();
            }

            BufferdSettings = Copy.DeepCopy(Settings);
            WaveData = nextData;
        }

        /// <summary>
        /// Makes user channel settings, project channels and both wave buffers match the device
        /// channel count. User settings grow first because new channels at index i take
        /// UserAppSettings.Channels[i].
        /// </summary>
        private void AdjustChannelCount() {
            int channels = Host.ScopeInfo.MaxWaveChannelCount;
            if (UserAppSettings.Channels.Count < channels) {
                UserAppSettings.Channels.AddRange(Enumerable.Range(0, channels - UserAppSettings.Channels.Count).Select(_ => new ScopeChannelUserAppSettings()));
            }
            if (Settings.Channels.Count > channels) {
                Settings.Channels.RemoveRange(channels, Settings.Channels.Count - channels);
            }
            else if (Settings.Channels.Count < channels) {
                Settings.Channels.AddRange(Enumerable.Range(Settings.Channels.Count, channels - Settings.Channels.Count).Select(i => new ScopeChannel(CommonSettings.EmptyVariableInfo) { UserAppSettings = UserAppSettings.Channels[i] }));
            }
            if (waveDataBuffer1.Count > channels) {
                waveDataBuffer1.RemoveRange(channels, waveDataBuffer1.Count - channels);
                waveDataBuffer2.RemoveRange(channels, waveDataBuffer2.Count - channels);
            }
            else if (waveDataBuffer1.Count < channels) {
                waveDataBuffer1.AddRange(Enumerable.Range(0, channels - waveDataBuffer1.Count).Select(_ => new List<double>()));
                waveDataBuffer2.AddRange(Enumerable.Range(0, channels - waveDataBuffer2.Count).Select(_ => new List<double>()));
            }
        }

        public void RequestStop() {
            isRequestedStop = true;
        }

        public void RequestSetUp() {
            isRequestedSetUp = true;
        }

        /// <summary>
        /// Blocks until stopped, disconnected, or a Single-mode capture finishes. Setting
        /// isRequestedSetUp here applies Settings to the device on the first pass.
        /// </summary>
        public void Run() {
            if (IsViewerMode) return;

            isRequestedStop = false;
            isRequestedSetUp = true;
            IsRunning = true;

            // Captures use this snapshot, so edits to Settings take effect only after
            // RequestSetUp.
            var bufferedSettings = Copy.DeepCopy(Settings);
            while (true) {
                try {
                    if (!Host.IsConnected) break;
                    if (isRequestedStop) break;

                    // Stopped before every pass, also before reconfiguring, so the device never
                    // gets settings while it is measuring.
                    Host.ScopeBox.StopScope();

                    if (isRequestedSetUp) {
                        isRequestedSetUp = false;
                        RunStatus = ScopeRunStatus.Configuring;
                        bufferedSettings = Copy.DeepCopy(Settings);
                        SetScopeSetttings(Host.ScopeBox, Host.CpuInfo, bufferedSettings);
                    }

                    if (isRequestedStop) break;
                    // Another setup request arrived while configuring, so restart and apply the
                    // newer settings.
                    if (isRequestedSetUp) continue;

                    Host.ScopeBox.StartScope();

                    ScopeStatus scopeStatus;
                    do {
                        if (isRequestedStop || isRequestedSetUp) break;

                        Thread.Sleep(10);

                        scopeStatus = Host.ScopeBox.GetScopeStatus();

                        RunStatus =
                              scopeStatus == ScopeStatus.Ready     ? ScopeRunStatus.Running
                            : scopeStatus == ScopeStatus.Measuring ? ScopeRunStatus.Transferring
                            : scopeStatus == ScopeStatus.Error     ? ScopeRunStatus.Error
                            :                                        RunStatus;
                    } while (scopeStatus != ScopeStatus.Measured);

                    if (isRequestedStop) break;
                    if (isRequestedSetUp) continue;

                    RunStatus = ScopeRunStatus.Transferring;

                    var datas = new List<IEnumerable<double>>(bufferedSettings.Channels.Count);
                    for (int i = 0; i < bufferedSettings.Channels.Count; i++) {
                        if (isRequestedStop || isRequestedSetUp) break;

                        var channel = bufferedSettings.Channels[i];

                        // Unreadable or unsupported channels get a NaN trace of full length, so
                        // channel order and row count stay aligned.
                        if (channel.VariableInfo.Readable && Host.CpuInfo.SupportedWaveDataTypes.Contains(channel.VariableInfo.ActualType)) {
                            var waveData = Host.ScopeBox.GetScopeData(i, 0, bufferedSettings.Time.RecordLength);
                            // Lazy query; GetScopeData returns raw device values, divided by Scale
                            // here. It runs only when AddRange copies it below.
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
                    // view only ever sees complete captures.
                    var nextData = WaveData != waveDataBuffer1 ? waveDataBuffer1 : waveDataBuffer2;
                    for (int c = 0; c < bufferedSettings.Channels.Count; c++) {
                        var channel = bufferedSettings.Channels[c];
                        var data = nextData[c];
                        data.Clear();
                        // Resizes capacity if too small or much larger than needed, freeing space
                        // after a smaller record length.
                        if (data.Capacity < bufferedSettings.Time.RecordLength || data.Capacity > bufferedSettings.Time.RecordLength / 16) {
                            data.Capacity = bufferedSettings.Time.RecordLength;
                        }
                        data.AddRange(datas[c]);
                    }
                    datas.Clear();

                    Error = null;

                    if (bufferedSettings != null) {
                        BufferdSettings = bufferedSettings;
                    }
                    WaveData = nextData;

                    // Single trigger mode stops after one completed capture.
                    if (isRequestedStop || bufferedSettings.Trigger.Mode == TriggerMode.Single) break;
                }
                catch (Exception e) {
                    Error = e.Message;
                    RunStatus = ScopeRunStatus.Error;
                    Thread.Sleep(100);
                    // After an error, pause 100 ms, then fully reconfigure on the next pass.
                    isRequestedSetUp = true;
                }
            }

            // Clears pending requests so the next Run starts fresh.
            isRequestedStop = false;
            isRequestedSetUp = false;
            IsRunning = false;
            RunStatus = ScopeRunStatus.Stop;

            GC.Collect();
        }

        private static void SetScopeSetttings(ScopeBox box, CpuInfo cpuInfo, ScopeSettings settings) {
            // Device takes the sampling time in units of 10 µs; e.g. 100 µs is sent as 10, and
            // anything under 10 µs becomes 0.
            box.SetSamplingTime(settings.Time.SamplingPeriodMicrosecond / 10);
            box.SetRecordLength(settings.Time.RecordLength);
            // Pre-trigger count is a fraction of the record; e.g. 101 samples at 0.5 gives 50.
            box.SetTriggerPreCount((int)(settings.Time.RecordLength * settings.Trigger.Position));
            var channel = settings.Channels.ElementAtOrDefault(settings.Trigger.Source);
            // Trigger level is scaled by the source channel's Scale, the inverse of the division
            // applied to captured data. With no such channel it is sent unscaled.
            box.SetTrigger(source: settings.Trigger.Source, edge: settings.Trigger.Edge, mode: settings.Trigger.Mode, level: settings.Trigger.Level * (channel != null ? channel.VariableInfo.Scale : 1.0), type: channel != null ? channel.VariableInfo.ActualType : default(ScopeDataType));
            int index = 0;
            // Device slot indexes count only channels that can be captured, while Run reads data
            // by settings index; the two agree only while every channel before a skipped one is
            // capturable.
            foreach (var c in settings.Channels) {
                if (c.VariableInfo.Readable && cpuInfo.SupportedWaveDataTypes.Contains(c.VariableInfo.ActualType)) {
                    box.SetScopeChannel(index++, c.VariableInfo.ActualType, c.VariableInfo.Address);
                }
            }
        }

        /// <summary>
        /// Writes settings XML to path and samples to path + ".csv". Snapshots both buffers first
        /// so one capture is saved even if another is published meanwhile.
        /// </summary>
        public void SaveWaveData(string path) {
            var saveSettings = BufferdSettings;
            var saveWaveData = WaveData;

            var header = new string[] { "(time)" }.Concat(saveSettings.Channels.Select(c => c.VariableInfo.ActualName));
            var rows = Enumerable.Range(0, saveSettings.Time.RecordLength).Select(
                i => new double[] { i * (saveSettings.Time.SamplingPeriodMicrosecond * 1e-6) }
                    .Concat(saveWaveData.Select(data => i < data.Count ? data[i] : double.NaN))
                    .Select(v => v.ToString("r", NumberFormatInfo.InvariantInfo))
                );
            var lines = new[] { header }.Concat(rows).Select(s => String.Join(",", s));

            var serialize = new XmlSerializer(typeof(ScopeSettings));
            using (var sw = new StreamWriter(path)) {
                serialize.Serialize(sw, saveSettings);
            }
            File.WriteAllLines(path + ".csv", lines);
        }

        public void LoadWaveData(string path) {
            ScopeSettings loadedSettings = null;
            var serialize = new XmlSerializer(typeof(ScopeSettings));
            using (var sr = new StreamReader(path))
            using (var xr = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) {
                loadedSettings = serialize.Deserialize(xr) as ScopeSettings;
            }

            var lines = File.ReadLines(path + ".csv").Select(line => line.Split(','));
            var header = lines.ElementAt(0);
            var rest = lines.Skip(1);
            using (var headerChannelEnumerator = header.Skip(1).GetEnumerator())
            using (var channelEnumerator = loadedSettings.Channels.GetEnumerator()) {
                while (headerChannelEnumerator.MoveNext() && channelEnumerator.MoveNext()) {
                    var headerChannelName = headerChannelEnumerator.Current;
                    var channel = channelEnumerator.Current;
                    // A CSV header that differs from the variable name is kept as the channel's
                    // Alias.
                    if (channel.VariableInfo.Name != headerChannelName) {
                        channel.VariableInfo.Alias = headerChannelName;
                    }
                }
            }

            // Exactly RecordLength rows per channel: missing rows or cells become NaN, extra ones
            // are ignored.
            var loadedWaveData = new List<List<double>>(loadedSettings.Channels.Select(_ => new List<double>(loadedSettings.Time.RecordLength)));
            using (var restEnumerator = rest.GetEnumerator()) {
                for (int i = 0; i < loadedSettings.Time.RecordLength; i++) {
                    if (restEnumerator.MoveNext()) {
                        var restLine = restEnumerator.Current;
                        using (var restEnumerator2 = restLine.Skip(1).GetEnumerator()) {
                            foreach (var data in loadedWaveData) {
                                var restValue = restEnumerator2.MoveNext() ? Double.Parse(restEnumerator2.Current, NumberFormatInfo.InvariantInfo) : double.NaN;
                                data.Add(restValue);
                            }
                        }
                    }
                    else {
                        foreach (var data in loadedWaveData) {
                            data.Add(double.NaN);
                        }
                    }
                }
            }

            Settings = loadedSettings;
            BufferdSettings = Copy.DeepCopy(loadedSettings);
            WaveData = loadedWaveData;
            // Viewer mode keeps Run and host setting changes from replacing the loaded capture.
            IsViewerMode = true;
        }

        public void ExitViewerMode() {
            IsViewerMode = false;
            Settings = backupSettings;
            if (Host.IsConnected) {
                AdjustChannelCount();
            }

            // Swaps in a cleared device buffer so the loaded file data is no longer shown.
            var nextData = WaveData != waveDataBuffer1 ? waveDataBuffer1 : waveDataBuffer2;
            foreach (var data in nextData) {
                data.Clear();
            }

            BufferdSettings = Copy.DeepCopy(Settings);
            WaveData = nextData;
        }
    }
}
