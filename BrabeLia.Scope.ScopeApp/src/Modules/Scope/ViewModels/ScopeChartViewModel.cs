/*
 * Displays captured waveform data and derived math data as an OxyPlot chart. The chart has one
 * hidden Y axis per channel, draggable cursor lines, trigger markers, a zoom rectangle and two
 * status text lines. The constructor builds fixed 0..1 grid axes and a seconds-based time axis,
 * adds the cursors, matches series to channels, and then sets the time range. Cursor positions are
 * stored as 0..1 fractions: X fractions are scaled by DataLengthSeconds to get seconds, and Y
 * fractions are mapped into each channel's axis range. AdjustPlotChannelCount must run before
 * UpdateChannel or UpdateChartData, because both index PlotModel.Series in channel order:
 * measurement channels first, then math channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Controls;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models.MathChannel;
using GalaSoft.MvvmLight;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.ViewModels
{
    /// <summary>
    /// Bindable view model that owns the PlotModel and keeps its axes, series and annotations in
    /// step with the scope settings and captured data.
    /// </summary>
    public class ScopeChartViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies current Settings, the BufferedSettings that match the captured data, WaveData,
        /// WaveDataRingIndex and RunStatus.
        /// </summary>
        private readonly ScopeModel model;
        /// <summary>
        /// Its MathData is appended after the measurement WaveData, so math series follow
        /// measurement series by index.
        /// </summary>
        private readonly ScopeMath math;

        private PlotModel plotModel;
        public PlotModel PlotModel
        {
            get { return plotModel; }
            private set { Set(ref plotModel, value); }
        }

        private string chartTopText;
        public string ChartTopText
        {
            get { return chartTopText; }
            private set { Set(ref chartTopText, value); }
        }

        private string chartBottomText;
        public string ChartBottomText
        {
            get { return chartBottomText; }
            private set { Set(ref chartBottomText, value); }
        }

        private bool visibleCursorX1;
        public bool VisibleCursorX1
        {
            get { return visibleCursorX1; }
            // Set returns true only on a real change, so the annotation is toggled and the readout
            // rebuilt only then; the bottom text depends on which X cursors are visible.
            set { if (Set(ref visibleCursorX1, value)) { AddOrRemoveAnnotation(this.PlotModel, cursorX1, value); UpdateChartBottomText(); } }
        }

        private bool visibleCursorX2;
        public bool VisibleCursorX2
        {
            get { return visibleCursorX2; }
            set { if (Set(ref visibleCursorX2, value)) { AddOrRemoveAnnotation(this.PlotModel, cursorX2, value); UpdateChartBottomText(); } }
        }

        private bool visibleCursorY1;
        public bool VisibleCursorY1
        {
            get { return visibleCursorY1; }
            // Y cursors do not affect the bottom text, which shows only X readings, so no text
            // refresh is needed here.
            set { if (Set(ref visibleCursorY1, value)) { AddOrRemoveAnnotation(this.PlotModel, cursorY1, value); } }
        }

        private bool visibleCursorY2;
        public bool VisibleCursorY2
        {
            get { return visibleCursorY2; }
            set { if (Set(ref visibleCursorY2, value)) { AddOrRemoveAnnotation(this.PlotModel, cursorY2, value); } }
        }

        private double cursorX1Position;
        public double CursorX1Position
        {
            get { return cursorX1Position; }
            set
            {
                // The position is a fraction of the record length, so a value of 1.3 is stored as
                // 1.0 and -0.2 as 0.0.
                value = Math.Min(Math.Max(value, 0.0), 1.0);
                if (cursorX1Position != value)
                {
                    cursorX1Position = value;
                    // The drawn line is moved before the change notification, so listeners see an
                    // already updated chart.
                    UpdateCursorX1();
                    RaisePropertyChanged(nameof(CursorX1Position));
                }
            }
        }
        /// <summary>
        /// Converts the fraction to seconds; for example 0.25 of a 0.004 s record gives 0.001 s.
        /// The setter divides back to a fraction, which the CursorX1Position setter then clamps.
        /// </summary>
        private double CursorX1Value
        {
            get { return this.CursorX1Position * DataLengthSeconds; }
            set { this.CursorX1Position = value / DataLengthSeconds; }
        }

        private double cursorX2Position;
        public double CursorX2Position
        {
            get { return cursorX2Position; }
            set
            {
                value = Math.Min(Math.Max(value, 0.0), 1.0);
                if (cursorX2Position != value)
                {
                    cursorX2Position = value;
                    UpdateCursorX2();
                    RaisePropertyChanged(nameof(CursorX2Position));
                }
            }
        }
        private double CursorX2Value
        {
            get { return this.CursorX2Position * DataLengthSeconds; }
            set { this.CursorX2Position = value / DataLengthSeconds; }
        }

        /// <summary>
        /// Fraction of the display height on the 0..1 yDisplayAxis, not a channel value;
        /// GetCursorY1Values converts it per channel.
        /// </summary>
        private double cursorY1Position;
        public double CursorY1Position
        {
            get { return cursorY1Position; }
            set
            {
                value = Math.Min(Math.Max(value, 0.0), 1.0);
                if (cursorY1Position != value)
                {
                    cursorY1Position = value;
                    UpdateCursorY1();
                    RaisePropertyChanged(nameof(CursorY1Position));
                }
            }
        }

        private double cursorY2Position;
        public double CursorY2Position
        {
            get { return cursorY2Position; }
            set
            {
                value = Math.Min(Math.Max(value, 0.0), 1.0);
                if (cursorY2Position != value)
                {
                    cursorY2Position = value;
                    UpdateCursorY2();
                    RaisePropertyChanged(nameof(CursorY2Position));
                }
            }
        }

        /// <summary>
        /// Time from the first to the last captured sample; only UpdateDataLengthSeconds assigns
        /// it.
        /// </summary>
        private double dataLengthSeconds;
        public double DataLengthSeconds
        {
            get { return dataLengthSeconds; }
            private set { Set(ref dataLengthSeconds, value); }
        }

        private double zoomMagnification;
        public double ZoomMagnification
        {
            get { return zoomMagnification; }
            // The setter recomputes the time axis even when the value is unchanged, because Set's
            // result is not checked.
            set { Set(ref zoomMagnification, value); UpdateXAxisRange(); }
        }

        private double zoomPosition;
        public double ZoomPosition
        {
            get { return zoomPosition; }
            set { Set(ref zoomPosition, value); UpdateXAxisRange(); }
        }

        private bool visibleCursorZoom;
        public bool VisibleCursorZoom
        {
            get { return visibleCursorZoom; }
            set { if (Set(ref visibleCursorZoom, value)) { AddOrRemoveAnnotation(this.PlotModel, cursorZoom, value); } }
        }

        /// <summary>
        /// With cursorZoomPosition, sets the span of the zoom rectangle, using the same formula
        /// that UpdateXAxisRange uses for the real zoom.
        /// </summary>
        private double cursorZoomMagnification;

        public double CursorZoomMagnification
        {
            get { return cursorZoomMagnification; }
            set { Set(ref cursorZoomMagnification, value); UpdateCursorZoom(); }
        }

        private double cursorZoomPosition;

        public double CursorZoomPosition
        {
            get { return cursorZoomPosition; }
            set { Set(ref cursorZoomPosition, value); UpdateCursorZoom(); }
        }

        /// <summary>
        /// Display labels for run states; GetStatusString falls back to the enum name for any state
        /// missing here.
        /// </summary>
        private static readonly Dictionary<ScopeRunStatus, string> runStatusStrings = new Dictionary<ScopeRunStatus, string>
        {
            { ScopeRunStatus.Stop, "Stop" },
            { ScopeRunStatus.Configuring, "Configuring"},
            { ScopeRunStatus.PreTrigger, "Pre Trigger"},
            { ScopeRunStatus.WaitingTrigger, "Waiting Trigger"},
            { ScopeRunStatus.PostTrigger, "Post Trigger"},
            { ScopeRunStatus.Error, "Error"},
            { ScopeRunStatus.Transferring, "Transferring"},
        };

        #region Axis

        /// <summary>
        /// yDisplayAxis and xDisplayAxis are fixed 0..1 grid axes. The side axes cover the thin
        /// margin strips: the top 2% of height, the left 2% and the right 2% of width. The trigger
        /// arrows are drawn in the top and right strips.
        /// </summary>
        private readonly LinearAxis yDisplayAxis;
        private readonly LinearAxis yTopSideAxis;
        private readonly LinearAxis xDisplayAxis;
        private readonly LinearAxis xLeftSideAxis;
        private readonly LinearAxis xRightSideAxis;
        /// <summary>
        /// Time axis in seconds, covering the same screen span as xDisplayAxis; UpdateXAxisRange
        /// sets its range from the zoom settings.
        /// </summary>
        private readonly LinearAxis xAxis;

        #endregion

        #region cursor

        /// <summary>
        /// X cursors live on xAxis, so their X is in seconds. Y cursors live on the 0..1 display
        /// axes. None of the four is shown until its Visible property is set.
        /// </summary>
        private LineAnnotation cursorX1;
        private LineAnnotation cursorX2;
        private LineAnnotation cursorY1;
        private LineAnnotation cursorY2;

        /// <summary>
        /// cursorXt marks the trigger time and cursorYt the trigger level; both are always on the
        /// chart.
        /// </summary>
        private ArrowAnnotation cursorXt;
        private ArrowAnnotation cursorYt;

        private RectangleAnnotation cursorZoom;

        #endregion

        /// <summary>
        /// Backing fields are assigned directly, which skips the setters and their plot updates,
        /// because the plot is not built yet.
        /// </summary>
        public ScopeChartViewModel(ScopeModel model, ScopeMath math)
        {
            this.plotModel = new PlotModel();

            this.chartTopText = string.Empty;
            this.chartBottomText = string.Empty;

            // Magnification starts at 1.0 so the first UpdateXAxisRange divides by a nonzero value
            // and shows the whole record.
            this.zoomMagnification = 1.0;
            this.zoomPosition = 0.5;

            this.cursorZoomMagnification = 1.0;
            this.cursorZoomPosition = 0.5;

            // Covers the bottom 98% of the height. A 0..1 range with a minor step of 0.1 gives ten
            // divisions, and the transparent text hides the labels while keeping the grid.
            this.yDisplayAxis = new LinearAxis
            {
                Key = "YDisplayAxis",
                Position = AxisPosition.Left,
                StartPosition = 0.0,
                EndPosition = 0.98,
                Minimum = 0,
                Maximum = 1,

                MajorStep = 0.5,
                MinorStep = 0.1,

                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColors.White,
                MinorGridlineStyle = LineStyle.Dot,
                MinorGridlineColor = OxyColors.Gray,
                TickStyle = TickStyle.None,
                AxisTickToLabelDistance = -20,
                TextColor = OxyColors.Transparent,

                // スクロール無効
                IsPanEnabled = false,
                IsZoomEnabled = false,

                TitlePosition = 0.0,
            };

            this.yTopSideAxis = new LinearAxis
            {
                Key = "YTopSideAxis",
                Position = AxisPosition.Left,
                StartPosition = 0.98,
                EndPosition = 1.0,
                Minimum = 0,
                Maximum = 1,

                IsAxisVisible = false,

                // スクロール無効
                IsPanEnabled = false,
                IsZoomEnabled = false,
            };

            // Spans 0.02–0.98 of the width, exactly like xAxis, so the grid lines up with the time
            // data.
            this.xDisplayAxis = new LinearAxis
            {
                Key = "XDisplayAxis",
                Position = AxisPosition.Bottom,
                StartPosition = 0.02,
                EndPosition = 0.98,
                Minimum = 0,
                Maximum = 1,

                MajorStep = 0.5,
                MinorStep = 0.1,

                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColors.White,
                MinorGridlineStyle = LineStyle.Dot,
                MinorGridlineColor = OxyColors.Gray,
                TickStyle = TickStyle.None,
                AxisTickToLabelDistance = -20,
                TextColor = OxyColors.Transparent,

                // スクロール無効
                IsPanEnabled = false,
                IsZoomEnabled = false,
            };

            this.xLeftSideAxis = new LinearAxis
            {
                Key = "XLeftSideAxis",
                Position = AxisPosition.Bottom,
                StartPosition = 0.00,
                EndPosition = 0.02,
                Minimum = 0,
                Maximum = 1,

                IsAxisVisible = false,

                // スクロール無効
                IsPanEnabled = false,
                IsZoomEnabled = false,
            };

            this.xRightSideAxis = new LinearAxis
            {
                Key = "XRightSideAxis",
                Position = AxisPosition.Bottom,
                StartPosition = 0.98,
                EndPosition = 1.0,
                Minimum = 0,
                Maximum = 1,

                IsAxisVisible = false,

                // スクロール無効
                IsPanEnabled = false,
                IsZoomEnabled = false,
            };

            // No Minimum or Maximum is set here; UpdateXAxisRange fills them in seconds once the
            // record length is known.
            this.xAxis = new LinearAxis
            {
                Key = "XAxis",
                Position = AxisPosition.Bottom,
                StartPosition = 0.02,
                EndPosition = 0.98,

                IsAxisVisible = false,

                // スクロール無効
                IsPanEnabled = false,
                IsZoomEnabled = false,
            };

            // The model must be stored before AdjustPlotChannelCount and UpdateDataLengthSeconds,
            // which both read its settings.
            this.model = model;
            this.math = math;

            InitializePlot();
            AdjustPlotChannelCount();
            UpdateDataLengthSeconds();
        }

        /// <summary>
        /// The legend is configured but kept hidden. The axes must be added before any annotation
        /// refers to them by key.
        /// </summary>
        private void InitializePlot()
        {
            this.PlotModel.IsLegendVisible = false;

            this.PlotModel.LegendOrientation = LegendOrientation.Horizontal;
            this.PlotModel.LegendPlacement = LegendPlacement.Outside;
            this.PlotModel.LegendPosition = LegendPosition.RightTop;
            this.PlotModel.LegendBackground = OxyColor.FromAColor(200, OxyColors.White);
            this.PlotModel.LegendBorder = OxyColors.Black;

            this.PlotModel.PlotAreaBorderColor = OxyColors.Transparent;
            this.PlotModel.Background = OxyColors.Black;

            this.PlotModel.Axes.Add(yDisplayAxis);
            this.PlotModel.Axes.Add(yTopSideAxis);
            this.PlotModel.Axes.Add(xDisplayAxis);
            this.PlotModel.Axes.Add(xLeftSideAxis);
            this.PlotModel.Axes.Add(xRightSideAxis);
            this.PlotModel.Axes.Add(xAxis);

            // X = 0.2 is only an initial value; UpdateCursorX1 overwrites it from CursorX1Position
            // whenever the time range changes.
            cursorX1 = new LineAnnotation 
            { 
                Type = LineAnnotationType.Vertical, 
                XAxisKey = this.xAxis.Key, YAxisKey = this.yDisplayAxis.Key, LineStyle = LineStyle.Dash, 
                Color = OxyColors.Gold, 
                X = 0.2, StrokeThickness = 1.5 
            };
            RegisterCursorMouseEvent(cursorX1, this.CursorX1MoveAction);

            cursorX2 = new LineAnnotation 
            { 
                Type =  LineAnnotationType.Vertical, 
                XAxisKey = this.xAxis.Key, YAxisKey = this.yDisplayAxis.Key, LineStyle = LineStyle.LongDashDot,
                Color = OxyColors.Gold, 
                X = 0.8, StrokeThickness = 1.5 
            };
            RegisterCursorMouseEvent(cursorX2, this.CursorX2MoveAction);

            // Y = 0.00001 is the same inner margin that UpdateCursorY1 applies at the low edge of
            // the 0..1 range.
            cursorY1 = new LineAnnotation 
            { 
                Type = LineAnnotationType.Horizontal, 
                XAxisKey = this.xDisplayAxis.Key, YAxisKey = this.yDisplayAxis.Key, LineStyle = LineStyle.Dash, 
                Color = OxyColors.Gold, 
                Y = 0.00001, StrokeThickness = 1.5 
            };
            RegisterCursorMouseEvent(cursorY1, this.CursorY1MoveAction);

            cursorY2 = new LineAnnotation 
            { 
                Type=  LineAnnotationType.Horizontal,
                XAxisKey = this.xDisplayAxis.Key, YAxisKey = this.yDisplayAxis.Key, LineStyle = LineStyle.LongDashDot,
                Color = OxyColors.Gold, 
                Y = 0.00001, StrokeThickness = 1.5
            };
            RegisterCursorMouseEvent(cursorY2, this.CursorY2MoveAction);

            // Sits in the top margin strip, and its X is updated to the trigger time in seconds by
            // UpdateCursorXt.
            cursorXt = new ArrowAnnotation 
            { 
                XAxisKey = xAxis.Key, YAxisKey = yTopSideAxis.Key,
                LineStyle = LineStyle.Solid, StrokeThickness = 2, HeadWidth = 6, Color = OxyColors.White,
                EndPoint = new DataPoint(0.5, 0), ArrowDirection = new ScreenVector(0, 1)
            };
            this.PlotModel.Annotations.Add(cursorXt);

            // Sits in the right margin strip. UpdateCursorYt switches its Y axis to the trigger
            // source channel's axis, so the level is drawn in that channel's units.
            cursorYt = new ArrowAnnotation
            {
                XAxisKey = xRightSideAxis.Key, YAxisKey = yDisplayAxis.Key,
                LineStyle = LineStyle.Solid, StrokeThickness = 2, HeadWidth=6, Color = OxyColors.White, 
                EndPoint = new DataPoint(0, 0.5) ,ArrowDirection = new ScreenVector(-1, 0)
            };
            this.PlotModel.Annotations.Add(cursorYt);

            // A translucent band whose X bounds are set by UpdateCursorZoom; it is added to the
            // chart only while VisibleCursorZoom is true.
            cursorZoom = new RectangleAnnotation
            {
                XAxisKey = xAxis.Key, YAxisKey = yDisplayAxis.Key,
                Fill = OxyColor.FromArgb(50, 135, 206, 235),
                Stroke = OxyColor.FromArgb(200, 135, 206, 235),
                StrokeThickness = 2,
            };
        }

        /// <summary>
        /// Makes a cursor line draggable. A left press doubles the stroke as a highlight. Each move
        /// converts the screen position through the line's own axes and passes it to moveAction.
        /// Release halves the stroke again.
        /// </summary>
        private static void RegisterCursorMouseEvent(LineAnnotation line, Action<DataPoint> moveAction)
        {
            line.MouseDown += (sender, e) =>
            {
                // Other buttons return without marking the event handled, so they fall through to
                // the plot's own handling.
                if (e.ChangedButton != OxyMouseButton.Left)
                {
                    return;
                }

                line.StrokeThickness *= 2;
                line.PlotModel.InvalidatePlot(false);

                e.Handled = true;
            };
            line.MouseMove += (sender, e) =>
            {
                moveAction(line.InverseTransform(e.Position));

                e.Handled = true;
            };
            line.MouseUp += (sender, e) =>
            {
                line.StrokeThickness /= 2;
                line.PlotModel.InvalidatePlot(false);

                e.Handled = true;
            };
        }

        /// <summary>
        /// Clamping to the visible xAxis range stops a dragged cursor at the edge of the zoomed
        /// window. CursorX1Value then turns the seconds into a fraction of the record.
        /// </summary>
        private void CursorX1MoveAction(DataPoint point)
        {
            this.CursorX1Value = Math.Min(Math.Max(point.X, this.xAxis.Minimum), this.xAxis.Maximum);
        }

        private void CursorX2MoveAction(DataPoint point)
        {
            this.CursorX2Value = Math.Min(Math.Max(point.X, this.xAxis.Minimum), this.xAxis.Maximum);
        }

        /// <summary>
        /// Y cursors are on the 0..1 yDisplayAxis, so point.Y is already a fraction; the
        /// CursorY1Position setter clamps it.
        /// </summary>
        private void CursorY1MoveAction(DataPoint point)
        {
            this.CursorY1Position = point.Y;
        }

        private void CursorY2MoveAction(DataPoint point)
        {
            this.CursorY2Position = point.Y;
        }

        /// <summary>
        /// The index counts measurement channels first and then math channels, matching the series
        /// order built by AdjustPlotChannelCount. The series at that index must already exist.
        /// </summary>
        public void UpdateChannel(int index)
        {
            var series = this.PlotModel.Series[index] as LineSeries;
            var channel = this.model.Settings.Channels.Concat(this.model.Settings.Math.Channels).ElementAt(index);

            SetAxisRange(series.YAxis, channel);
            series.IsVisible = channel.Visible;
            series.Color = ToOxyColor(channel.Color);

            this.PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Ten divisions are shown. Position places the value -Offset at that fraction of the
        /// height. For example, Position 0.5, ValuePerDivision 2 and Offset 0 give -10..10; with
        /// Offset 1 the range becomes -11..9.
        /// </summary>
        private static void SetAxisRange(Axis axis, ScopeChannel channel)
        {
            axis.Minimum = (0.0 - channel.Position * 10.0) * channel.ValuePerDivision - channel.Offset;
            axis.Maximum = (10.0 - channel.Position * 10.0) * channel.ValuePerDivision - channel.Offset;
        }

        /// <summary>
        /// The Contains checks make repeated show or hide calls harmless. The plot is redrawn in
        /// both cases.
        /// </summary>
        private static void AddOrRemoveAnnotation(PlotModel plotModel, Annotation annotation, bool flag)
        {
            if (flag)
            {
                if (!plotModel.Annotations.Contains(annotation))
                {
                    plotModel.Annotations.Add(annotation);
                }
            }
            else
            {
                if (plotModel.Annotations.Contains(annotation))
                {
                    plotModel.Annotations.Remove(annotation);
                }
            }

            plotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Makes the series and per-channel Y axes match the channel list. Surplus series are
        /// removed from the end together with their axes. Missing axes and series are created,
        /// existing ranges are refreshed, and colors and visibility are then synced back.
        /// </summary>
        public void AdjustPlotChannelCount()
        {
            var channels = this.model.Settings.Channels.Concat(this.model.Settings.Math.Channels).ToList();
            int index;

            index = PlotModel.Series.Count - 1;
            while (index >= channels.Count)
            {
                // Each removed series' axis is removed with it, so no orphan axis stays on the
                // chart.
                var yAxis = (PlotModel.Series[index] as DataPointSeries).YAxis;
                PlotModel.Series.RemoveAt(index);
                PlotModel.Axes.Remove(yAxis);
                index--;
            }

            index = 0;
            while(index < channels.Count)
            {
                var channel = channels[index];
                // Axis keys depend only on the index, so a later call finds and reuses the same
                // axis for the same slot.
                var key = "YAxis" + index;
                var axis = this.PlotModel.Axes.FirstOrDefault(a => a.Key == key);
                if (axis == null)
                {
                    axis = new LinearAxis
                    {
                        Key = key,
                        Position = AxisPosition.Left,
                        StartPosition = this.yDisplayAxis.StartPosition,
                        EndPosition = this.yDisplayAxis.EndPosition,
                        IsAxisVisible = false,

                        // スクロール無効
                        IsPanEnabled = false,
                        IsZoomEnabled = false,
                    };
                    this.PlotModel.Axes.Add(axis);
                }
                SetAxisRange(axis, channel);

                // Surplus series are already removed and the loop runs in order, so a new series
                // is appended exactly at this index and series i stays bound to "YAxis" + i.
                if (index >= PlotModel.Series.Count)
                {
                    var series = new ScopeLineSeries
                    {
                        Title = (index + 1).ToString(),
                        XAxisKey = this.xAxis.Key,
                        YAxisKey = key,
                        CanTrackerInterpolatePoints = false,
                        Color = ToOxyColor(channel.Color),
                    };
                    PlotModel.Series.Add(series);
                }
                index++;
            }

            ((IPlotModel)PlotModel).Update(true);

            // After the preceding Update(true), ActualColor holds the color OxyPlot resolved.
            // Copying it into both the series and the channel settings keeps the stored channel
            // color the same as what is drawn.
            index = 0;
            while (index < channels.Count)
            {
                var series = PlotModel.Series[index] as LineSeries;

                series.Color = series.ActualColor;
                channels[index].Color = ToColor(series.ActualColor);
                series.IsVisible = channels[index].Visible;

                index++;
            }

            // The trigger markers depend on the series count, their axes and colors, so they are
            // refreshed last.
            UpdateCursorXt();
            UpdateCursorYt();
        }

        /// <summary>
        /// The margin is 1e-5 of the visible width (4e-8 s for a 0.004 s window). A cursor outside
        /// the zoomed window is drawn pinned just inside its edge, while CursorX1Position keeps its
        /// true value.
        /// </summary>
        private void UpdateCursorX1()
        {
            var epsilon = (this.xAxis.Maximum - this.xAxis.Minimum) * 0.00001;
            cursorX1.X = Math.Min(Math.Max(this.CursorX1Value, this.xAxis.Minimum + epsilon), this.xAxis.Maximum - epsilon);
            this.UpdateChartBottomText();
            this.PlotModel.InvalidatePlot(false);
        }

        private void UpdateCursorX2()
        {
            var epsilon = (this.xAxis.Maximum - this.xAxis.Minimum) * 0.00001;
            cursorX2.X = Math.Min(Math.Max(this.CursorX2Value, this.xAxis.Minimum + epsilon), this.xAxis.Maximum - epsilon);
            this.UpdateChartBottomText();
            this.PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// yDisplayAxis always spans 0..1, so a fixed margin is used instead of one scaled to the
        /// range.
        /// </summary>
        private void UpdateCursorY1()
        {
            var epsilon = 0.00001;
            cursorY1.Y = Math.Min(Math.Max(cursorY1Position, 0.0 + epsilon), 1.0 - epsilon);
            this.PlotModel.InvalidatePlot(false);
        }
        private void UpdateCursorY2()
        {
            var epsilon = 0.00001;
            cursorY2.Y = Math.Min(Math.Max(cursorY2Position, 0.0 + epsilon), 1.0 - epsilon);
            this.PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// The trigger position is a fraction of the record, so 0.5 of a 0.004 s record puts the
        /// arrow at 0.002 s on xAxis.
        /// </summary>
        public void UpdateCursorXt()
        {
            var dataLengthXt = model.Settings.Trigger.Position * this.DataLengthSeconds;
            this.cursorXt.EndPoint = new DataPoint(dataLengthXt, 0.0);
            this.cursorXt.PlotModel.InvalidatePlot(false);
        }
        /// <summary>
        /// Trigger.Source indexes the series list. The level arrow uses that series' Y axis so the
        /// level is in channel units, and both arrows take its color. A source past the last series
        /// falls back to the display axis in white.
        /// </summary>
        public void UpdateCursorYt()
        {
            var level = model.Settings.Trigger.Level;
            var index = model.Settings.Trigger.Source;

            if(index < PlotModel.Series.Count)
            {
                var series = PlotModel.Series[index] as LineSeries;
                this.cursorYt.YAxisKey = series.YAxisKey;
                this.cursorYt.EndPoint = new DataPoint(0.0, level);
                this.cursorYt.Color = series.ActualColor;
                this.cursorXt.Color = series.ActualColor;
            }
            else
            {
                this.cursorYt.YAxisKey = this.yDisplayAxis.Key;
                this.cursorYt.EndPoint = new DataPoint(0.0, level);
                this.cursorYt.Color = OxyColors.White;
                this.cursorXt.Color = OxyColors.White;
            }

            this.cursorYt.PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Measurement channels take BufferedSettings, matching the captured data, while math
        /// channels take the current Settings. The count is the smallest of the three lists, so a
        /// length mismatch leaves extra series untouched rather than overrunning.
        /// </summary>
        public void UpdateChartData()
        {
            // Data, settings and series all follow the same order: measurement channels, then math
            // channels.
            var allWaveData = model.WaveData.Concat(this.math.MathData).ToList();
            var allDisplaySettingChannels = model.BufferedSettings.Channels.Concat(this.model.Settings.Math.Channels).ToList();

            var measurementCount = this.model.BufferedSettings.Channels.Count;

            var count = Math.Min(Math.Min(allWaveData.Count, PlotModel.Series.Count), allDisplaySettingChannels.Count);
            for (var index = 0; index < count; index++)
            {
                var data = allWaveData[index];
                var series = PlotModel.Series[index] as ScopeLineSeries;
                var channel = allDisplaySettingChannels[index];

                series.PointsSource = data;
                // The sampling period is given in microseconds, so it is scaled to seconds to
                // match xAxis.
                series.PointsSourceTickX = this.model.BufferedSettings.Time.SamplingPeriodMicrosecond * 1e-6;
                series.PointsRingIndex = this.model.WaveDataRingIndex;

                // Measurement series are numbered CH1, CH2, and so on. Math series restart at M1:
                // with four measurement channels, index 5 becomes "M2".
                series.Title = index < measurementCount
                    ? string.Format("CH{0}: {1}", index + 1, channel.VariableInfo.ActualName)
                    : string.Format("M{0}: {1}", index - measurementCount + 1, channel.VariableInfo.ActualName);
            }

            // Passing true makes OxyPlot reread the new point sources, not just redraw.
            PlotModel.InvalidatePlot(true);

            // The record length may have changed with the new capture, so the time axis and
            // cursors are recalculated afterwards.
            this.UpdateDataLengthSeconds();
        }

        /// <summary>
        /// Measures from the first to the last sample, hence recordLength - 1. For example, 1000
        /// samples at 10 µs give 999 × 1e-5 = 0.00999 s.
        /// </summary>
        private void UpdateDataLengthSeconds()
        {
            var recordLength = model.BufferedSettings.Time.RecordLength;
            var samplingPeriod = model.BufferedSettings.Time.SamplingPeriodMicrosecond * 1e-6;

            this.DataLengthSeconds = (recordLength - 1) * samplingPeriod;
            this.UpdateXAxisRange();
        }

        /// <summary>
        /// The centre is ZoomPosition of the record and the width is the record divided by
        /// ZoomMagnification. For example, 0.01 s at position 0.5 and magnification 4 gives a width
        /// of 0.0025 s and a range of 0.00375..0.00625 s.
        /// </summary>
        private void UpdateXAxisRange()
        {
            var zoomX = this.DataLengthSeconds * this.ZoomPosition;
            var zoomWidth = this.DataLengthSeconds / this.ZoomMagnification;
            var zoomWidthHalf = zoomWidth * 0.5;

            this.xAxis.Minimum = zoomX - zoomWidthHalf;
            this.xAxis.Maximum = zoomX + zoomWidthHalf;

            // The filter is widened by one sample period on each side, so the samples just beyond
            // each edge are kept and the trace can reach the border.
            var epsilon = model.BufferedSettings.Time.SamplingPeriodMicrosecond * 1e-6;
            this.xAxis.FilterMinValue = this.xAxis.Minimum - epsilon;
            this.xAxis.FilterMaxValue = this.xAxis.Maximum + epsilon;

            // The cursor clamps, the trigger arrow and the s/div text all depend on the new range,
            // so they are recomputed here.
            this.UpdateCursorX1();
            this.UpdateCursorX2();
            this.UpdateCursorXt();
            this.UpdateChartTopText();
            this.PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Uses the same centre and width formula as UpdateXAxisRange. The bounds are updated even
        /// while hidden, but the plot is redrawn only when the rectangle is shown.
        /// </summary>
        private void UpdateCursorZoom()
        {
            var zoomX = this.DataLengthSeconds * this.CursorZoomPosition;
            var zoomWidth = this.DataLengthSeconds / this.CursorZoomMagnification;
            var zoomWidthHalf = zoomWidth * 0.5;

            cursorZoom.MinimumX = zoomX - zoomWidthHalf;
            cursorZoom.MaximumX = zoomX + zoomWidthHalf;

            if (VisibleCursorZoom)
            {
                this.PlotModel.InvalidatePlot(false);
            }
        }

        private static string GetStatusString(ScopeRunStatus status)
        {
            return runStatusStrings.ContainsKey(status) ? runStatusStrings[status] : status.ToString();
        }

        /// <summary>
        /// The grid has ten divisions, so s/div is a tenth of the visible time width; a 0.0025 s
        /// window shows 0.00025 s/div. A NaN width is shown as "---".
        /// </summary>
        public void UpdateChartTopText()
        {
            var samplingPeriod = model.BufferedSettings.Time.SamplingPeriodMicrosecond * 1e-6;
            var xRange = (this.xAxis.Maximum - this.xAxis.Minimum) * 0.1;

            this.ChartTopText = string.Format(
                "{0}s/div, {1}s/S, {2}",
                !double.IsNaN(xRange) ? EngineeringNotation.ToString(xRange) : "---",
                EngineeringNotation.ToString(samplingPeriod),
                GetStatusString(model.RunStatus));
        }

        /// <summary>
        /// A hidden cursor becomes NaN, which spreads into dX, so dX and 1/dX show "---" unless
        /// both cursors are visible. For example, X1 = 0.003 s and X2 = 0.001 s give dX = 0.002 s
        /// and 1/dX = 500 Hz.
        /// </summary>
        public void UpdateChartBottomText()
        {
            var x1 = this.VisibleCursorX1 ? this.CursorX1Value : double.NaN;
            var x2 = this.VisibleCursorX2 ? this.CursorX2Value : double.NaN;
            var dx = x1 - x2;

            this.ChartBottomText = string.Format(
                "X1={0}s, X2={1}s, dX={2}s, 1/dX={3}Hz",
                !double.IsNaN(x1) ? EngineeringNotation.ToString(x1) : "---",
                !double.IsNaN(x2) ? EngineeringNotation.ToString(x2) : "---",
                !double.IsNaN(dx) ? EngineeringNotation.ToString(dx) : "---",
                !double.IsNaN(dx) ? EngineeringNotation.ToString(1 / dx) : "---");
        }

        /// <summary>
        /// Turns a record fraction into a buffer index. It rounds to the nearest sample and then
        /// shifts by WaveDataRingIndex with a single wrap. With 1000 samples, position 0.25 gives
        /// 250; with a ring index of 900 that becomes 1150 and wraps to 150.
        /// </summary>
        private int GetCursorXIndex(double xPosition)
        {
            var recordLength = this.model.BufferedSettings.Time.RecordLength;
            var index = (int)Math.Round(xPosition * (recordLength - 1));

            index += this.model.WaveDataRingIndex;
            if (index >= recordLength)
            {
                index -= recordLength;
            }

            return index;
        }

        public int GetCursorX1Index()
        {
            return this.GetCursorXIndex(this.CursorX1Position);
        }

        /// <summary>
        /// The index is computed at call time, but the data is read when the result is enumerated.
        /// A channel too short for the index yields NaN.
        /// </summary>
        public IEnumerable<double> GetCursorX1Values()
        {
            var x1Index = this.GetCursorX1Index();

            return this.model.WaveData.Concat(this.math.MathData).Select((data) => x1Index < data.Count ? data[x1Index] : double.NaN);
        }

        public int GetCursorX2Index()
        {
            return this.GetCursorXIndex(this.CursorX2Position);
        }

        public IEnumerable<double> GetCursorX2Values()
        {
            var x2Index = this.GetCursorX2Index();

            return this.model.WaveData.Concat(this.math.MathData).Select((data) => x2Index < data.Count ? data[x2Index] : double.NaN);
        }
        /// <summary>
        /// Maps the cursor fraction into each series' Y axis range. A range of -10..10 and a
        /// fraction of 0.75 gives 5 in that channel's units.
        /// </summary>
        public IEnumerable<double> GetCursorY1Values()
        {
            return PlotModel.Series.Select((series) =>
            {
                var axis = (series as DataPointSeries).YAxis;
                return this.CursorY1Position * (axis.Maximum - axis.Minimum) + axis.Minimum;
            });
        }

        public IEnumerable<double> GetCursorY2Values()
        {
            return PlotModel.Series.Select((series) =>
            {
                var axis = (series as DataPointSeries).YAxis;
                return this.CursorY2Position * (axis.Maximum - axis.Minimum) + axis.Minimum;
            });
        }

        #region convert

        /// <summary>
        /// Copies the alpha, red, green and blue bytes one to one; ToColor below does the reverse.
        /// </summary>
        public static OxyColor ToOxyColor(System.Windows.Media.Color color)
        {
            return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static System.Windows.Media.Color ToColor(OxyColor c)
        {
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        #endregion
    }
}
