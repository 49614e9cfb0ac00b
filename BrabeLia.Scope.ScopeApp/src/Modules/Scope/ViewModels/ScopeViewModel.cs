/*
 * Binds the scope screen to a ScopeModel. Its properties read and write the model's Settings,
 * clamp time, trigger, zoom and FFT values, and call model.RequestSetUp when the device
 * configuration changes. Two ScopeChartViewModel instances, main and zoom, share one ScopeMath,
 * and a ScopeFftChartViewModel draws the ScopeFft results. Cursor moves on either chart are
 * funnelled through the main chart, saved in Settings and mirrored to the other chart. New wave
 * data arrives through model_PropertyChanged: math series, FFT and measured values are computed on
 * the raising thread, and chart redraws are marshalled to the UI dispatcher. Host events, file
 * load and leaving viewer mode rebuild the channel collections before resizing the charts' plots,
 * and two one-shot timers debounce FFT recomputation after X-cursor or zoom changes.
 */
using BrabeLia.Scope.Common;
using BrabeLia.Scope.Devices.ScopeBox;
using BrabeLia.Scope.ScopeApp.Common;
using BrabeLia.Scope.ScopeApp.Common.Models;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models.Fft;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models.MathChannel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.ViewModels
{
    /// <summary>
    /// Disposable because it subscribes to host and model events and owns two timers; call Dispose
    /// to detach them.
    /// </summary>
    public class ScopeViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Shared with math, fft and the chart view models, all created in the constructor from
        /// this instance.
        /// </summary>
        private ScopeModel model;
        /// <summary>
        /// Computes math-channel series from the model's wave data; the main and zoom charts read
        /// them through this same instance.
        /// </summary>
        private ScopeMath math;
        /// <summary>
        /// Computes spectra. It is recomputed on new wave data, on FFT setting changes and after
        /// the debounce timers fire, each time followed by FftChart.UpdateChartData.
        /// </summary>
        private ScopeFft fft;

        private ScopeChartViewModel mainChart;
        public ScopeChartViewModel MainChart
        {
            get { return mainChart; }
            private set { Set(ref mainChart, value); }
        }

        private ScopeChartViewModel zoomChart;
        public ScopeChartViewModel ZoomChart
        {
            get { return zoomChart; }
            private set { Set(ref zoomChart, value); }
        }

        private ScopeFftChartViewModel fftChart;
        public ScopeFftChartViewModel FftChart
        {
            get { return fftChart; }
            private set { Set(ref fftChart, value); }
        }

        private ObservableCollection<ScopeExtendedVariableInfo> _VariableInfos;
        public ObservableCollection<ScopeExtendedVariableInfo> VariableInfos
        {
            get { return _VariableInfos; }
            private set { Set(ref _VariableInfos, value); }
        }

        private ObservableCollection<ScopeChannelViewModel> _Channels;
        public ObservableCollection<ScopeChannelViewModel> Channels
        {
            get { return _Channels; }
            private set { Set(ref _Channels, value); }
        }

        public ScopeTimeMode TimeMode
        {
            get { return model.Settings.Time.Mode; }
            set
            {
                model.Settings.Time.Mode = value;
                // Re-assigning SamplingPeriod to itself re-clamps the stored period under the new
                // mode's limits; e.g. a 10 µs buffer period becomes 200000 µs in realtime mode.
                // Trigger and FFT availability depend on the mode, so both are re-announced.
                SamplingPeriod = SamplingPeriod;
                RaisePropertyChanged();
                RaisePropertyChanged("IsTriggerEnabled");
                RaisePropertyChanged("IsFftControlEnabled");
            }
        }

        public double SecondsPerDivision
        {
            // Ten divisions span the record, and a record of N samples covers N - 1 periods; e.g.
            // a 1 ms period with 1001 samples gives 0.1 s per division.
            get { return SamplingPeriod * (RecordLength - 1) * 0.1; }
            set
            {
                // Inverse of the getter: 0.1 s per division at 1 ms gives round(0.1 * 10 / 0.001)
                // + 1 = 1001 samples. This clamp only keeps the cast in int range; RecordLength
                // then applies its own limits, so the stored value may differ from the request.
                int recordLength = (int)Math.Min(Math.Max(Math.Round(value * 10 / SamplingPeriod) + 1, 1), int.MaxValue);
                RecordLength = recordLength;
                RaisePropertyChanged();
            }
        }

        public double SamplingPeriod
        {
            get { return model.Settings.Time.SamplingPeriodMicrosecond * 1e-6; }
            set
            {
                // Rounds to whole 10 µs units and stores microseconds, with 10 µs as the floor;
                // e.g. 0.0012345 s gives round(123.45) * 10 = 1230 µs.
                int samplingPeriod = (int)Math.Min(Math.Max(Math.Round(value * 1e+5) * 10, 10), int.MaxValue);
                if (model.Host.IsConnected && model.Settings.Time.Mode == ScopeTimeMode.Buffer)
                {
                    // In connected buffer mode the device's limits apply, and ScopeInfo reports
                    // them in 10 µs units.
                    samplingPeriod = Math.Min(Math.Max(samplingPeriod,
                        model.Host.ScopeInfo.MinWaveSamplingTime10us * 10), model.Host.ScopeInfo.MaxWaveSamplingTime10us * 10);
                }
                else if (model.Settings.Time.Mode == ScopeTimeMode.Realtime)
                {
                    // Realtime mode allows 0.2 s to 1000 s and truncates to whole 0.1 s steps;
                    // e.g. 0.35 s becomes 300000 µs.
                    samplingPeriod = Math.Min(Math.Max(samplingPeriod, 200000), 1000000000);
                    samplingPeriod = samplingPeriod / 100000 * 100000;
                }
                else
                {
                    // Buffer mode while disconnected has no device limits to apply.
                    Debug.Assert(model.Settings.Time.Mode == ScopeTimeMode.Buffer);
                }
                // An unchanged period neither requests setup nor notifies, so the self-assignments
                // used elsewhere to re-clamp cost nothing when the value already fits.
                if (model.Settings.Time.SamplingPeriodMicrosecond == samplingPeriod)
                {
                    return;
                }
                // Read before the period changes so the record length can be recomputed to keep
                // the same time per division. At 0.1 s per division, going from 1 ms to 2 ms turns
                // 1001 samples into round(1 / 0.002) + 1 = 501.
                double secondsPerDivision = SecondsPerDivision;
                model.Settings.Time.SamplingPeriodMicrosecond = samplingPeriod;
                model.RequestSetUp();
                SecondsPerDivision = secondsPerDivision;
                RaisePropertyChanged();
            }
        }

        public int RecordLength
        {
            get { return model.Settings.Time.RecordLength; }
            set
            {
                // At least 51 samples, and while connected no more than the device maximum. While
                // disconnected the upper limit is not checked, so Host_Connected re-assigns
                // SecondsPerDivision to apply it.
                int recordLength = Math.Max(value, 51);
                if (model.Host.IsConnected)
                {
                    recordLength = Math.Min(recordLength, model.Host.ScopeInfo.MaxWaveRecordLength);
                }
                if (model.Settings.Time.RecordLength == recordLength)
                {
                    return;
                }
                model.Settings.Time.RecordLength = recordLength;
                model.RequestSetUp();
                RaisePropertyChanged();
                // SecondsPerDivision is derived from the record length, so its binding is
                // refreshed too.
                RaisePropertyChanged("SecondsPerDivision");
            }
        }

        public double ZoomSecondsPerDivision
        {
            get
            {
                // One zoom division is one tenth of the data length divided by the magnification. Its
                // getter and setter must use the same 0.1 factor so they stay inverses.
                var zoomLengthSeconds = 0.1 * ZoomChart.DataLengthSeconds;
                return zoomLengthSeconds / ZoomChart.ZoomMagnification;
            }
            set
            {
                var zoomLengthSeconds = 0.1 * ZoomChart.DataLengthSeconds;
                // Sets the magnification that gives the requested division width; e.g. 1 s of data
                // at 0.01 s per division gives 10. The clamp in ZoomMagnification may then change
                // it, and ZoomSecondsPerDivision is re-announced there.
                ZoomMagnification = zoomLengthSeconds / value;
            }
        }

        public double ZoomMagnification
        {
            get { return ZoomChart.ZoomMagnification; }
            set
            {
                double zoomLengthSeconds = 0.1 * ZoomChart.DataLengthSeconds;
                double samplingPeriodSeconds = model.BufferedSettings.Time.SamplingPeriodMicrosecond * 1e-6;
                // The magnification ranges from 1 up to the point where one zoom division spans
                // one sample period. The period comes from BufferedSettings, not the live Settings.
                // Example: 1 s of data at 1 ms gives a zoom length of 0.1 s, so the maximum
                // magnification is 100.
                double zoomMagnification = Math.Min(Math.Max(value, 1), zoomLengthSeconds / samplingPeriodSeconds);
                // Settings, the main chart's zoom cursor and the zoom chart all receive the
                // clamped value so the three stay in step.
                model.Settings.Zoom.Magnification = zoomMagnification;
                MainChart.CursorZoomMagnification = zoomMagnification;
                ZoomChart.ZoomMagnification = zoomMagnification;
                // Step for ZoomPosition: a tenth of 1 / magnification, e.g. 0.01 at magnification
                // 10.
                ZoomPositionIncrement = 0.1 / zoomMagnification;
                // Restarts the one-second debounce so a zoom-scoped FFT is recomputed once the
                // zoom stops changing.
                MarkZoomDelayAction();
                RaisePropertyChanged();
                RaisePropertyChanged("ZoomSecondsPerDivision");
            }
        }

        public double ZoomPosition
        {
            get { return ZoomChart.ZoomPosition; }
            set
            {
                // Position is a 0 to 1 fraction; out-of-range values are clamped, not rejected.
                // The same value goes to settings and both charts.
                double zoomPosition = Math.Min(Math.Max(value, 0), 1);
                model.Settings.Zoom.Position = zoomPosition;
                MainChart.CursorZoomPosition = zoomPosition;
                ZoomChart.ZoomPosition = zoomPosition;
                MarkZoomDelayAction();
                RaisePropertyChanged();
            }
        }

        private double zoomPositionIncrement = 0.1;
        public double ZoomPositionIncrement
        {
            get { return zoomPositionIncrement; }
            private set { Set(ref zoomPositionIncrement, value); }
        }

        public bool VisibleZoom
        {
            get { return MainChart.VisibleCursorZoom; }
            set
            {
                // The main chart holds the current state, so a matching value returns before
                // settings are touched.
                if (MainChart.VisibleCursorZoom == value)
                {
                    return;
                }
                model.Settings.Zoom.VisibleCursor = value;
                MainChart.VisibleCursorZoom = value;
                RaisePropertyChanged();
            }
        }

        public double TriggerPosition
        {
            get { return model.Settings.Trigger.Position; }
            set
            {
                // Position is clamped to 0..1, and the Xt cursors on both charts are redrawn to
                // match.
                model.Settings.Trigger.Position = Math.Min(Math.Max(value, 0), 1); model.RequestSetUp();
                UpdateCursorXt();
                RaisePropertyChanged();
            }
        }

        public double TriggerLevel
        {
            get { return model.Settings.Trigger.Level; }
            // The level is not clamped. The Yt cursors on both charts are redrawn after the setup
            // request.
            set { model.Settings.Trigger.Level = value; model.RequestSetUp(); UpdateCursorYt(); RaisePropertyChanged(); }
        }

        public int TriggerSource
        {
            get { return model.Settings.Trigger.Source; }
            // TriggerChannel depends on the source, so its binding is refreshed too.
            set { model.Settings.Trigger.Source = value; model.RequestSetUp(); UpdateCursorYt(); RaisePropertyChanged(); RaisePropertyChanged("TriggerChannel"); }
        }

        public ScopeChannelViewModel TriggerChannel
        {
            // Source values index Channels, where physical channels come first. A value past the
            // end, such as the EXT source id 255, falls back to the selected channel.
            get { return TriggerSource < Channels.Count ? Channels[TriggerSource] : SelectedChannel; }
        }

        public TriggerEdge TriggerEdge
        {
            get { return model.Settings.Trigger.Edge; }
            set { model.Settings.Trigger.Edge = value; model.RequestSetUp(); RaisePropertyChanged(); }
        }

        public TriggerMode TriggerMode
        {
            get { return model.Settings.Trigger.Mode; }
            set { model.Settings.Trigger.Mode = value; model.RequestSetUp(); RaisePropertyChanged(); }
        }

        private ObservableCollection<ScopeTriggerSourceViewModel> _TriggerSources;
        public ObservableCollection<ScopeTriggerSourceViewModel> TriggerSources
        {
            get { return _TriggerSources; }
            private set { Set(ref _TriggerSources, value); }
        }

        private ObservableCollection<ScopeChannelSelectorViewModel> _ChannelSelectorSources;
        public ObservableCollection<ScopeChannelSelectorViewModel> ChannelSelectorSources
        {
            get { return _ChannelSelectorSources; }
            private set { Set(ref _ChannelSelectorSources, value); }
        }

        private ScopeChannelViewModel _SelectedChannel;
        /// <summary>
        /// Restored by index after each rebuild in UpdateCollections and set to null while that
        /// rebuild runs.
        /// </summary>
        public ScopeChannelViewModel SelectedChannel
        {
            get { return _SelectedChannel; }
            set { Set(ref _SelectedChannel, value); }
        }

        public bool VisibleCursorX1
        {
            get { return MainChart.VisibleCursorX1; }
            set
            {
                // All four cursor flags follow this pattern: compare with the main chart, then
                // write settings and both charts.
                if (MainChart.VisibleCursorX1 == value)
                {
                    return;
                }
                model.Settings.Cursor.VisibleCursorX1 = value;
                MainChart.VisibleCursorX1 = value;
                ZoomChart.VisibleCursorX1 = value;
                RaisePropertyChanged();
            }
        }

        public bool VisibleCursorX2
        {
            get { return MainChart.VisibleCursorX2; }
            set
            {
                if (MainChart.VisibleCursorX2 == value)
                {
                    return;
                }
                model.Settings.Cursor.VisibleCursorX2 = value;
                MainChart.VisibleCursorX2 = value;
                ZoomChart.VisibleCursorX2 = value;
                RaisePropertyChanged();
            }
        }

        public bool VisibleCursorY1
        {
            get { return MainChart.VisibleCursorY1; }
            set
            {
                if (MainChart.VisibleCursorY1 == value)
                {
                    return;
                }
                model.Settings.Cursor.VisibleCursorY1 = value;
                MainChart.VisibleCursorY1 = value;
                ZoomChart.VisibleCursorY1 = value;
                RaisePropertyChanged();
            }
        }

        public bool VisibleCursorY2
        {
            get { return MainChart.VisibleCursorY2; }
            set
            {
                if (MainChart.VisibleCursorY2 == value)
                {
                    return;
                }
                model.Settings.Cursor.VisibleCursorY2 = value;
                MainChart.VisibleCursorY2 = value;
                ZoomChart.VisibleCursorY2 = value;
                RaisePropertyChanged();
            }
        }

        public bool AutoSave
        {
            get { return model.Settings.Save.AutoSave; }
            set
            {
                // Only stored in settings; unlike the time and trigger values, it makes no setup
                // request.
                model.Settings.Save.AutoSave = value;
                RaisePropertyChanged();
            }
        }

        private ObservableCollection<ScopeValueViewModel> _ChannelValues;
        public ObservableCollection<ScopeValueViewModel> ChannelValues
        {
            get { return _ChannelValues; }
            private set { Set(ref _ChannelValues, value); }
        }

        public bool IsRunning
        {
            get { return model.IsRunning; }
        }

        public bool IsViewerMode
        {
            get { return model.IsViewerMode; }
        }

        public bool IsTriggerEnabled
        {
            // Triggering applies only outside viewer mode and in buffer mode.
            get { return !model.IsViewerMode && TimeMode == ScopeTimeMode.Buffer; }
        }

        public bool IsFftControlEnabled
        {
            // FFT controls are disabled only while a realtime run is in progress. TimeMode and the
            // IsRunning case in model_PropertyChanged re-announce this when either input changes.
            get { return !model.IsRunning || !(model.Settings.Time.Mode == ScopeTimeMode.Realtime); }
        }

        public bool IsFftEnabled
        {
            get { return model.Settings.Fft.IsEnabled; }
            set
            {
                // Every FFT setter follows this pattern: ignore an unchanged value, store it, and
                // recompute the spectrum only when FFT controls are enabled. Otherwise the new
                // setting is first used at the next recomputation.
                if (model.Settings.Fft.IsEnabled == value)
                {
                    return;
                }
                model.Settings.Fft.IsEnabled = value;
                RaisePropertyChanged();
                if (IsFftControlEnabled)
                {
                    fft.UpdateFftData();
                    FftChart.UpdateChartData();
                }
            }
        }

        public int FftSource
        {
            get { return model.Settings.Fft.Source; }
            set
            {
                if (model.Settings.Fft.Source == value)
                {
                    return;
                }
                model.Settings.Fft.Source = value;
                RaisePropertyChanged();
                if (IsFftControlEnabled)
                {
                    fft.UpdateFftData();
                    FftChart.UpdateChartData();
                }
            }
        }

        /// <summary>
        /// The trigger sources minus the trailing EXT entry, rebuilt in UpdateCollections.
        /// </summary>
        private ObservableCollection<ScopeTriggerSourceViewModel> _FftSources;
        public ObservableCollection<ScopeTriggerSourceViewModel> FftSources
        {
            get { return _FftSources; }
            private set { Set(ref _FftSources, value); }
        }

        public ScopeFftHorizontalScope FftHorizontalScope
        {
            get { return model.Settings.Fft.HorizontalScope; }
            set
            {
                if (model.Settings.Fft.HorizontalScope == value)
                {
                    return;
                }
                model.Settings.Fft.HorizontalScope = value;
                RaisePropertyChanged();
                if (IsFftControlEnabled)
                {
                    fft.UpdateFftData();
                    FftChart.UpdateChartData();
                }
            }
        }

        public ScopeFftWindowType FftWindowType
        {
            get { return model.Settings.Fft.WindowType; }
            set
            {
                if (model.Settings.Fft.WindowType == value)
                {
                    return;
                }
                model.Settings.Fft.WindowType = value;
                RaisePropertyChanged();
                if (IsFftControlEnabled)
                {
                    fft.UpdateFftData();
                    FftChart.UpdateChartData();
                }
            }
        }

        public ScopeFftVerticalScale FftVerticalScale
        {
            get { return model.Settings.Fft.VerticalScale; }
            set
            {
                if (model.Settings.Fft.VerticalScale == value)
                {
                    return;
                }
                model.Settings.Fft.VerticalScale = value;
                RaisePropertyChanged();
                if (IsFftControlEnabled)
                {
                    fft.UpdateFftData();
                    FftChart.UpdateChartData();
                }
            }
        }

        public ScopeViewModel(IScopeAppHost host)
        {
            model = new ScopeModel(host);
            model.Host.ProjectChanged += Host_ProjectChanged;
            model.Host.Connected += Host_Connected;
            model.Host.Disconnected += Host_Disconnected;
            model.PropertyChanged += model_PropertyChanged;

            // math and fft must exist before the charts, which take them as constructor arguments.
            math = new ScopeMath(model);
            fft = new ScopeFft(model);
            
            mainChart = new ScopeChartViewModel(model, math);
            // Chart handlers are attached before ApplySettings, so cursor positions it sets on the
            // main chart can flow through mainChart_PropertyChanged to the zoom chart and
            // settings.
            mainChart.PropertyChanged += mainChart_PropertyChanged;
            zoomChart = new ScopeChartViewModel(model, math);
            zoomChart.PropertyChanged += zoomChart_PropertyChanged;
            fftChart = new ScopeFftChartViewModel(model, fft);

            // Collections come first because AdjustPlotChannelCount reads SelectedChannel and
            // ChannelValues, and ApplySettings works on charts that are already sized.
            UpdateCollections();
            AdjustPlotChannelCount();
            ApplySettings();

            // Timers are created last and start stopped. ApplySettings above already called
            // MarkZoomDelayAction, which skips the restart while the field is still null.
            cursorXDelayActionTimer = new Timer(CursorXDelayAction);
            zoomDelayActionTimer = new Timer(ZoomDelayAction);
        }

        ~ScopeViewModel()
        {
            // Finalizer path: only marks the instance disposed and leaves managed objects alone.
            Dispose(false);
        }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once, and later calls return immediately. With disposing true it detaches from the
        /// model and host, disposes the model and disposes both timers.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            if (disposing)
            {
                // Unsubscribes before disposing the model so model notifications raised during
                // disposal do not reach this instance.
                model.PropertyChanged -= model_PropertyChanged;
                model.Dispose();
                model.Host.ProjectChanged -= Host_ProjectChanged;
                model.Host.Connected -= Host_Connected;
                model.Host.Disconnected -= Host_Disconnected;
                cursorXDelayActionTimer.Dispose();
                zoomDelayActionTimer.Dispose();
            }

            IsDisposed = true;
        }

        private void Host_Connected(object sender, EventArgs e)
        {
            // Connection may be reported off the UI thread, so all work is marshalled there.
            // Collections are rebuilt because the variable list depends on the CPU's supported
            // types. The two self-assignments re-apply the device's sampling and record-length
            // limits now that IsConnected is true.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                UpdateCollections();
                AdjustPlotChannelCount();
                SamplingPeriod = SamplingPeriod;
                SecondsPerDivision = SecondsPerDivision;
                RunCommand.RaiseCanExecuteChanged();
            });
        }

        private void Host_Disconnected(object sender, EventArgs e)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Here only Run's availability depends on the connection.
                RunCommand.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// Runs on the caller's thread without dispatching. It is also called directly after
        /// loading wave data and after leaving viewer mode, with null arguments that are not read.
        /// </summary>
        private void Host_ProjectChanged(object sender, EventArgs e)
        {
            UpdateCollections();
            AdjustPlotChannelCount();
            UpdateChartData();
            // Re-clamp sampling period and record length against the current mode and device, then
            // push the stored cursor and zoom settings into the charts.
            SamplingPeriod = SamplingPeriod;
            SecondsPerDivision = SecondsPerDivision;
            ApplySettings();
            // Every settings-backed property is announced so bindings reread values that changed
            // in the model.
            RaisePropertyChanged("TimeMode");
            RaisePropertyChanged("SecondsPerDivision");
            RaisePropertyChanged("SamplingPeriod");
            RaisePropertyChanged("RecordLength");
            RaisePropertyChanged("TriggerPosition");
            RaisePropertyChanged("TriggerLevel");
            RaisePropertyChanged("TriggerSource");
            RaisePropertyChanged("TriggerChannel");
            RaisePropertyChanged("TriggerEdge");
            RaisePropertyChanged("TriggerMode");
            RaisePropertyChanged("IsTriggerEnabled");
            RaisePropertyChanged("AutoSave");
            RaisePropertyChanged("IsFftEnabled");
            RaisePropertyChanged("FftSource");
            RaisePropertyChanged("FftHorizontalScope");
            RaisePropertyChanged("FftWindowType");
            RaisePropertyChanged("FftVerticalScale");
        }

        private void model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "WaveData":
                    // Math series, spectrum and min/max/average are computed on the raising
                    // thread. Chart and cursor-value updates run on the dispatcher, and Wait
                    // blocks the raising thread until they finish, so this handler does not return
                    // before the UI has drawn the new data.
                    math.UpdateMathData();
                    fft.UpdateFftData();
                    UpdateChannelMeasuredValues();
                    DispatcherHelper.RunAsync(() =>
                    {
                        UpdateChannelX1Values();
                        UpdateChannelX2Values();
                        UpdateChartData();
                        FftChart.UpdateChartData();
                        SaveWaveDataCommand.RaiseCanExecuteChanged();
                    }).Wait();
                    break;

                case "WaveDataRingIndex":
                    // A ring index change redraws charts and cursor readings without recomputing
                    // math, FFT or measured values, and does not wait for the UI.
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        UpdateChannelX1Values();
                        UpdateChannelX2Values();
                        UpdateChartData();
                    });
                    break;

                case "IsRunning":
                    // Command availability and IsFftControlEnabled depend on IsRunning.
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        RunCommand.RaiseCanExecuteChanged();
                        StopCommand.RaiseCanExecuteChanged();
                        SaveWaveDataCommand.RaiseCanExecuteChanged();
                        LoadWaveDataCommand.RaiseCanExecuteChanged();
                        RaisePropertyChanged(e.PropertyName);
                        RaisePropertyChanged("IsFftControlEnabled");
                    });
                    break;

                case "RunStatus":
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        UpdateChartTopText();
                    });
                    break;

                case "IsViewerMode":
                    // Run, Stop, ExitViewerMode and trigger availability all depend on viewer
                    // mode.
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        RunCommand.RaiseCanExecuteChanged();
                        StopCommand.RaiseCanExecuteChanged();
                        ExitViewerModeCommand.RaiseCanExecuteChanged();
                        RaisePropertyChanged(e.PropertyName);
                        RaisePropertyChanged("IsTriggerEnabled");
                    });
                    break;
            }
        }

        private void channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var channel = sender as ScopeChannelViewModel;
            // index is the position in Channels, where physical channels come first and math
            // channels follow.
            int index = Channels.IndexOf(channel);
            switch (e.PropertyName)
            {
                case "VariableInfo":
                    // A different variable changes what the device must capture, so a new setup is
                    // requested.
                    model.RequestSetUp();
                    break;

                case "Name":
                    // Only math channels recompute on rename, and not during a realtime run.
                    if (channel.ChannelType != ScopeChannelType.Math
                        || (model.IsRunning && model.Settings.Time.Mode == ScopeTimeMode.Realtime))
                    {
                        break;
                    }
                    // Math channels follow the physical ones in Channels; e.g. with 4 physical
                    // channels, Channels[5] is math channel 1, counting from zero.
                    int mathIndex = index - model.Settings.Channels.Count;
                    math.UpdateMathData(mathIndex);
                    UpdateChannelMeasuredValues();
                    UpdateChannelX1Values();
                    UpdateChannelX2Values();
                    UpdateChartData();
                    break;

                case "ValuePerDivision":
                case "Position":
                case "Offset":
                    // Scale and offset changes move the trace on both charts and change the Y
                    // cursor readings.
                    UpdateChannel(index);
                    UpdateChannelY1Values();
                    UpdateChannelY2Values();
                    break;

                case "Visible":
                    UpdateChannel(index);
                    break;

                case "Color":
                    UpdateChannel(index);
                    UpdateCursorYt();
                    break;
            }
        }

        private void mainChart_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CursorX1Position":
                    // Each move on the main chart is saved to settings, copied to the zoom chart,
                    // and the readings are refreshed.
                    model.Settings.Cursor.CursorX1Position = MainChart.CursorX1Position;
                    ZoomChart.CursorX1Position = MainChart.CursorX1Position;
                    UpdateChannelX1Values();
                    // Only X cursor moves can change a cursor-scoped FFT, so only they restart its
                    // debounce timer.
                    MarkCursorXDelayAction();
                    break;

                case "CursorX2Position":
                    model.Settings.Cursor.CursorX2Position = MainChart.CursorX2Position;
                    ZoomChart.CursorX2Position = MainChart.CursorX2Position;
                    UpdateChannelX2Values();
                    MarkCursorXDelayAction();
                    break;

                case "CursorY1Position":
                    model.Settings.Cursor.CursorY1Position = MainChart.CursorY1Position;
                    ZoomChart.CursorY1Position = MainChart.CursorY1Position;
                    UpdateChannelY1Values();
                    break;

                case "CursorY2Position":
                    model.Settings.Cursor.CursorY2Position = MainChart.CursorY2Position;
                    ZoomChart.CursorY2Position = MainChart.CursorY2Position;
                    UpdateChannelY2Values();
                    break;
            }
        }

        private void zoomChart_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CursorX1Position":
                    // Zoom chart moves are copied to the main chart, and its handler then saves
                    // them and updates the readings.
                    MainChart.CursorX1Position = ZoomChart.CursorX1Position;
                    break;

                case "CursorX2Position":
                    MainChart.CursorX2Position = ZoomChart.CursorX2Position;
                    break;

                case "CursorY1Position":
                    MainChart.CursorY1Position = ZoomChart.CursorY1Position;
                    break;

                case "CursorY2Position":
                    MainChart.CursorY2Position = ZoomChart.CursorY2Position;
                    break;
            }
        }

        private void UpdateCollections()
        {
            // Remember the selected channel's index among the selectors before the collections are
            // replaced. It is -1 on the first build or when nothing matches.
            int selectedChannelSelectorSourceIndex = ChannelSelectorSources != null
                ? ChannelSelectorSources.IndexOf(ChannelSelectorSources.FirstOrDefault(cs => cs.Channel == SelectedChannel))
                : -1;
            // The selection and the old value rows release the old channel view models before new
            // ones are created.
            SelectedChannel = null;
            
            if (ChannelValues != null)
            {
                foreach (var cv in ChannelValues)
                {
                    cv.Channel = null;
                }
            }

            if (!model.IsViewerMode)
            {
                // Outside viewer mode the list is an empty entry followed by readable variables
                // whose type the CPU supports, sorted by name. Viewer mode lists only the
                // variables stored in the channel settings.
                ScopeExtendedVariableInfo[] emptyEntry = new[] { CommonSettings.EmptyVariableInfo };
                List<ScopeExtendedVariableInfo> infos = model.Host.CommonSettings.VariableInfos;
                VariableInfos = new ObservableCollection<ScopeExtendedVariableInfo>(
                    emptyEntry.Concat(infos
                    .Where(i => i.Readable && model.Host.CpuInfo.SupportedWaveDataTypes
                        .Contains(i.ActualType))
                    .OrderBy(i => i.ActualName)));
            }
            else
            {
                VariableInfos = new ObservableCollection<ScopeExtendedVariableInfo>(
                    model.Settings.Channels.Select(c => c.VariableInfo));
            }

            var phChannels = model.Settings.Channels
                .Select(c => new ScopeChannelViewModel(c))
                .ToList();

            var mathChannels = model.Settings.Math.Channels
                .Select(c => new ScopeChannelViewModel(c) { ChannelType = ScopeChannelType.Math })
                .ToList();
            // Physical channels come first, then math channels. channel_PropertyChanged and
            // UpdateChannelMeasuredValues depend on this order.
            Channels = new ObservableCollection<ScopeChannelViewModel>(phChannels.Concat(mathChannels));

            foreach (var channel in Channels)
            {
                // Removing before adding keeps at most one subscription per channel.
                channel.PropertyChanged -= channel_PropertyChanged;
                channel.PropertyChanged += channel_PropertyChanged;
            }

            // Built once as CH1..CHn followed by EXT (id 255). Later rebuilds edit it in place and
            // keep EXT last.
            if (TriggerSources == null)
            {
                TriggerSources = new ObservableCollection<ScopeTriggerSourceViewModel>(
                    phChannels.Select((c, i) => new ScopeTriggerSourceViewModel("CH" + (i + 1), i)));
                TriggerSources.Add(new ScopeTriggerSourceViewModel(@"EXT", 255));
            }
            else
            {
                // Remove channel entries beyond the new count, working backwards and never
                // touching the final EXT entry; e.g. CH1..CH4 + EXT with 2 channels removes
                // indices 3 and 2.
                for (int i = TriggerSources.Count - 2; i >= phChannels.Count; i--)
                {
                    TriggerSources.RemoveAt(i);
                }
                // Insert missing entries just before EXT; e.g. CH1..CH4 + EXT with 6 channels
                // inserts CH5 at 4 and CH6 at 5.
                for (int i = TriggerSources.Count - 1; i < phChannels.Count; i++)
                {
                    TriggerSources.Insert(i, new ScopeTriggerSourceViewModel("CH" + (i + 1), i));
                }
            }

            ChannelSelectorSources = new ObservableCollection<ScopeChannelSelectorViewModel>(
                phChannels.Select((c, i) => new ScopeChannelSelectorViewModel("CH" + (i + 1), c))
                .Concat(mathChannels.Select((c, i) => new ScopeChannelSelectorViewModel("M" + (i + 1), c))));

            // Restore the selection at the same index, clamped to the new range. E.g. index 5 with
            // only 4 channels selects index 3; with no channels the index is -1 and the selection
            // stays null.
            var selectedChannelSelectorSource
                = ChannelSelectorSources.ElementAtOrDefault(
                    Math.Min(Math.Max(selectedChannelSelectorSourceIndex, 0), Channels.Count - 1));
            SelectedChannel = selectedChannelSelectorSource != null
                ? selectedChannelSelectorSource.Channel : null;

            // One value row per channel, in Channels order, labelled CH1.. and M1.. like the
            // selectors.
            ChannelValues = new ObservableCollection<ScopeValueViewModel>(
                phChannels.Select((c, i) => new ScopeValueViewModel()
                {
                    Channel = c,
                    Label = "CH" + (i + 1).ToString(),
                }).Concat(mathChannels.Select((c, i) => new ScopeValueViewModel()
                {
                    Channel = c,
                    Label = "M" + (i + 1).ToString(),
                })));

            FftSources = new ObservableCollection<ScopeTriggerSourceViewModel>(
                TriggerSources.Take(TriggerSources.Count - 1)); //!exclude EXT
        }

        private void AdjustPlotChannelCount()
        {
            // Both charts resize their plots to the new channel list before the readings are
            // recomputed for the new value rows.
            MainChart.AdjustPlotChannelCount();
            ZoomChart.AdjustPlotChannelCount();

            if (SelectedChannel != null)
            {
                SelectedChannel.Color = SelectedChannel.Color; //!refresh cursor color
            }

            UpdateChannelMeasuredValues();
            UpdateChannelX1Values();
            UpdateChannelX2Values();
            UpdateChannelY1Values();
            UpdateChannelY2Values();
        }

        private void ApplySettings()
        {
            // Stored cursor visibility and positions are pushed into the charts. Positions go to
            // the main chart only, and mainChart_PropertyChanged copies them to the zoom chart.
            VisibleCursorX1 = model.Settings.Cursor.VisibleCursorX1;
            VisibleCursorX2 = model.Settings.Cursor.VisibleCursorX2;
            VisibleCursorY1 = model.Settings.Cursor.VisibleCursorY1;
            VisibleCursorY2 = model.Settings.Cursor.VisibleCursorY2;
            MainChart.CursorX1Position = model.Settings.Cursor.CursorX1Position;
            MainChart.CursorX2Position = model.Settings.Cursor.CursorX2Position;
            MainChart.CursorY1Position = model.Settings.Cursor.CursorY1Position;
            MainChart.CursorY2Position = model.Settings.Cursor.CursorY2Position;
            VisibleZoom = model.Settings.Zoom.VisibleCursor;
            // Magnification is set before position, and both setters clamp the stored values.
            ZoomMagnification = model.Settings.Zoom.Magnification;
            ZoomPosition = model.Settings.Zoom.Position;
        }

        /// <summary>
        /// One-shot debounce for the cursor-scoped FFT; created in the constructor and disposed
        /// with this instance.
        /// </summary>
        private Timer cursorXDelayActionTimer;

        private void MarkCursorXDelayAction()
        {
            var timer = cursorXDelayActionTimer;
            if (timer != null)
            {
                // Restarts a single 1000 ms countdown. Calls within that second keep pushing it
                // back, so the callback runs once after the last cursor move.
                timer.Change(1000, Timeout.Infinite);
            }
        }

        private void CursorXDelayAction(object stateInfo)
        {
            // Runs on a thread-pool thread, so the FFT is recomputed on the dispatcher. That
            // happens only when FFT is enabled, its controls are allowed, and it is scoped to the
            // X cursors.
            if (IsFftControlEnabled && model.Settings.Fft.IsEnabled
                && model.Settings.Fft.HorizontalScope == ScopeFftHorizontalScope.CursorX)
            {
                DispatcherHelper.RunAsync(() =>
                {
                    fft.UpdateFftData();
                    FftChart.UpdateChartData();
                });
            }
        }

        private Timer zoomDelayActionTimer;

        private void MarkZoomDelayAction()
        {
            var timer = zoomDelayActionTimer;
            if (timer != null)
            {
                timer.Change(1000, Timeout.Infinite);
            }
        }

        private void ZoomDelayAction(object stateInfo)
        {
            // Same as CursorXDelayAction, but for a zoom-scoped FFT.
            if (IsFftControlEnabled && model.Settings.Fft.IsEnabled
                && model.Settings.Fft.HorizontalScope == ScopeFftHorizontalScope.Zoom)
            {
                DispatcherHelper.RunAsync(() =>
                {
                    fft.UpdateFftData();
                    FftChart.UpdateChartData();
                });
            }
        }

        private void UpdateChannelMeasuredValues()
        {
            // Pairs device series followed by math series with ChannelValues in order, and stops
            // when either runs out.
            var channelDataEnumerator = model.WaveData.Concat(math.MathData).GetEnumerator();
            var channelValueEnumerator = ChannelValues.GetEnumerator();
            while (channelDataEnumerator.MoveNext() && channelValueEnumerator.MoveNext())
            {
                // NaN samples are ignored; e.g. [1, NaN, 3] gives min 1, max 3 and average 2. A
                // series that is empty or all NaN shows NaN for all three.
                var channelData = channelDataEnumerator.Current.Where(d => !double.IsNaN(d));
                var channelValue = channelValueEnumerator.Current;

                if (channelData.Count() > 0)
                {
                    channelValue.Min = channelData.Min();
                    channelValue.Max = channelData.Max();
                    channelValue.Average = channelData.Average();
                }
                else
                {
                    channelValue.Min = double.NaN;
                    channelValue.Max = double.NaN;
                    channelValue.Average = double.NaN;
                }
            }
        }

        private void UpdateChannelX1Values()
        {
            // Copies the main chart's per-channel X1 readings into the value rows in order,
            // stopping at the shorter sequence, then refreshes the bottom text of both charts.
            var channelValueEnumerator = ChannelValues.GetEnumerator();
            var cursorX1ValuesEnumerator = MainChart.GetCursorX1Values().GetEnumerator();
            while (channelValueEnumerator.MoveNext() && cursorX1ValuesEnumerator.MoveNext())
            {
                var channelValue = channelValueEnumerator.Current;
                channelValue.CursorX1 = cursorX1ValuesEnumerator.Current;
            }
            UpdateChartBottomText();
        }
        private void UpdateChannelX2Values()
        {
            var channelValueEnumerator = ChannelValues.GetEnumerator();
            var cursorX2ValuesEnumerator = MainChart.GetCursorX2Values().GetEnumerator();
            while (channelValueEnumerator.MoveNext() && cursorX2ValuesEnumerator.MoveNext())
            {
                var channelValue = channelValueEnumerator.Current;
                channelValue.CursorX2 = cursorX2ValuesEnumerator.Current;
            }
            UpdateChartBottomText();
        }

        private void UpdateChannelY1Values()
        {
            // Y cursor readings do not feed the bottom text, so unlike the X versions this does
            // not refresh it.
            var channelValueEnumerator = ChannelValues.GetEnumerator();
            var cursorY1ValuesEnumerator = MainChart.GetCursorY1Values().GetEnumerator();
            while (channelValueEnumerator.MoveNext() && cursorY1ValuesEnumerator.MoveNext())
            {
                var channelValue = channelValueEnumerator.Current;
                channelValue.CursorY1 = cursorY1ValuesEnumerator.Current;
            }
        }
        private void UpdateChannelY2Values()
        {
            var channelValueEnumerator = ChannelValues.GetEnumerator();
            var cursorY2ValuesEnumerator = MainChart.GetCursorY2Values().GetEnumerator();
            while (channelValueEnumerator.MoveNext() && cursorY2ValuesEnumerator.MoveNext())
            {
                var channelValue = channelValueEnumerator.Current;
                channelValue.CursorY2 = cursorY2ValuesEnumerator.Current;
            }
        }

        private void UpdateChannel(int index)
        {
            // index is the position in Channels, and both charts redraw that one channel.
            MainChart.UpdateChannel(index);
            ZoomChart.UpdateChannel(index);
        }

        private void UpdateCursorXt()
        {
            MainChart.UpdateCursorXt();
            ZoomChart.UpdateCursorXt();
        }

        private void UpdateCursorYt()
        {
            MainChart.UpdateCursorYt();
            ZoomChart.UpdateCursorYt();
        }

        private void UpdateChartData()
        {
            MainChart.UpdateChartData();
            ZoomChart.UpdateChartData();
            // The self-assignment also passes through ZoomMagnification, which re-clamps the
            // magnification against the new data length and restarts the zoom debounce.
            ZoomSecondsPerDivision = ZoomSecondsPerDivision; //!refresh textbox
        }

        private void UpdateChartTopText()
        {
            MainChart.UpdateChartTopText();
            ZoomChart.UpdateChartTopText();
        }

        private void UpdateChartBottomText()
        {
            MainChart.UpdateChartBottomText();
            ZoomChart.UpdateChartBottomText();
        }

        /// <summary>
        /// Commands are created on first access. model_PropertyChanged and the host handlers call
        /// RaiseCanExecuteChanged when their inputs change.
        /// </summary>
        private RelayCommand runCommand;
        public RelayCommand RunCommand
        {
            get
            {
                return runCommand ?? (runCommand = new RelayCommand(
                    ExecuteRun, CanExecuteRun));
            }
        }

        private void ExecuteRun()
        {
            model.Run();
        }

        private bool CanExecuteRun()
        {
            // Run needs a connected device, no run in progress and no viewer mode.
            return model.Host.IsConnected && !model.IsRunning && !model.IsViewerMode;
        }

        private RelayCommand stopCommand;
        public RelayCommand StopCommand
        {
            get
            {
                return stopCommand ?? (stopCommand = new RelayCommand(
                    ExecuteStop, CanExecuteStop));
            }
        }

        private void ExecuteStop()
        {
            model.RequestStop();
        }

        private bool CanExecuteStop()
        {
            // Stop needs a run in progress outside viewer mode.
            return model.IsRunning && !model.IsViewerMode;
        }

        private RelayCommand saveWaveDataCommand;
        public RelayCommand SaveWaveDataCommand
        {
            get
            {
                return saveWaveDataCommand ?? (saveWaveDataCommand = new RelayCommand(
                    ExecuteSaveWaveData, CanExecuteSaveWaveData));
            }
        }

        private void ExecuteSaveWaveData()
        {
            var dlg = new SaveFileDialog();
            dlg.Title = "Save scope chart data";
            dlg.Filter = "PRIVETIX Scope Chart Data|*.dtlcd|All types|*.*";
            if (dlg.ShowDialog() == true)
            {
                // Save and load errors are shown in a message box instead of being propagated.
                try
                {
                    model.SaveWaveData(dlg.FileName);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
        }

        private bool CanExecuteSaveWaveData()
        {
            // Saving needs a finished capture with at least one sample in the first series.
            return !model.IsRunning && model.WaveData.Count > 0 && model.WaveData[0].Count > 0;
        }

        private RelayCommand loadWaveDataCommand;
        public RelayCommand LoadWaveDataCommand
        {
            get
            {
                return loadWaveDataCommand ?? (loadWaveDataCommand = new RelayCommand(
                    ExecuteLoadWaveData, CanExecuteLoadWaveData));
            }
        }

        private void ExecuteLoadWaveData()
        {
            var dlg = new OpenFileDialog();
            dlg.Title = "Load scope chart data";
            dlg.Filter = "PRIVETIX Scope Chart Data|*.dtlcd|All types|*.*";
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    model.LoadWaveData(dlg.FileName);
                    // Rebuild the view from the loaded data, as for a project change.
                    Host_ProjectChanged(null, null);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
        }

        private bool CanExecuteLoadWaveData()
        {
            // Loading does not need a connected device, only no run in progress.
            return !model.IsRunning;
        }

        private RelayCommand exitViewerModeCommand;
        public RelayCommand ExitViewerModeCommand
        {
            get
            {
                return exitViewerModeCommand ?? (exitViewerModeCommand = new RelayCommand(
                    ExecuteExitViewerMode, CanExecuteExitViewerMode));
            }
        }

        private void ExecuteExitViewerMode()
        {
            model.ExitViewerMode();
            // The view is rebuilt for the settings in effect after leaving viewer mode.
            Host_ProjectChanged(null, null);
        }

        private bool CanExecuteExitViewerMode()
        {
            return model.IsViewerMode;
        }
    }
}
