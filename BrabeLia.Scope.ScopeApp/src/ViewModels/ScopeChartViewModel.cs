/*
 * Builds and drives an OxyPlot chart for scope waveforms. Fixed 0..1 "display" axes draw a 10×10
 * grid and host the Y cursors. Thin 2% side strips hold the trigger arrows. A hidden time axis
 * (xAxis, in seconds) follows the zoom settings, and each channel gets its own hidden Y axis keyed
 * "YAxis{i}". The constructor creates the axes, InitializePlot adds them and the annotations,
 * AdjustPlotChannelCount matches series to model.Settings.Channels, and UpdateDataLengthSeconds
 * derives the record duration from model.BufferedSettings and cascades into the x range, cursors
 * and top text. Cursor positions are kept as fractions 0..1; an X cursor's seconds value is its
 * fraction times DataLengthSeconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Helpers;
using BrabeLia.Scope.ScopeApp.Models.Scope;
using GalaSoft.MvvmLight;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using static OxyPlot.Wpf.ConverterExtensions;

namespace BrabeLia.Scope.ScopeApp.ViewModels
{
    public class ScopeChartViewModel : ViewModelBase
    {
        /// <summary>
        /// Display labels for run states. GetStatusString falls back to the enum name for any
        /// status missing from this table.
        /// </summary>
        private static readonly Dictionary<ScopeRunStatus, string> runStatusStrings = new Dictionary<ScopeRunStatus, string>
        {
            { ScopeRunStatus.Stop, "Stop" },
            {ScopeRunStatus.Configuring, "Configuring"},
            {ScopeRunStatus.PreTrigger, "Pre Trigger"},
            {ScopeRunStatus.WaitingTrigger, "Waiting Trigger"},
            {ScopeRunStatus.PostTrigger, "Post Trigger"},
            {ScopeRunStatus.Error, "Error"},
            {ScopeRunStatus.Transferring, "Transferring"},
        };

        /// <summary>
        /// Source of Settings (channels, trigger), BufferedSettings (time base and channels of the
        /// captured data), WaveData and RunStatus.
        /// </summary>
        private ScopeModel model;

        private PlotModel plotModel;
        private string chartTopText;
        private string chartBottomText;
        private bool visibleCursorX1;
        private bool visibleCursorX2;
        private bool visibleCursorY1;
        private bool visibleCursorY2;
        /// <summary>
        /// Stored as fractions 0..1: of the record length for X cursors and of the display height
        /// for Y cursors.
        /// </summary>
        private double cursorX1Position;
        private double cursorX2Position;
        private double cursorY1Position;
        private double cursorY2Position;
        private double dataLengthSeconds;
        /// <summary>
        /// The visible time window is DataLengthSeconds / zoomMagnification wide, centred at
        /// zoomPosition × DataLengthSeconds.
        /// </summary>
        private double zoomMagnification;
        private double zoomPosition;
        private bool visibleCursorZoom;
        private double cursorZoomMagnification;
        private double cursorZoomPosition;

        /// <summary>
        /// The display axes carry grid and cursor coordinates (0..1), the side axes are 2% strips
        /// for trigger arrows, and xAxis shares xDisplayAxis's 0.02..0.98 span so its seconds line
        /// up with the grid.
        /// </summary>
        private LinearAxis yDisplayAxis;
        private LinearAxis yTopSideAxis;
        private LinearAxis xDisplayAxis;
        private LinearAxis xLeftSideAxis;
        private LinearAxis xRightSideAxis;
        private LinearAxis xAxis;

        /// <summary>
        /// The X cursors live on xAxis in seconds; the Y cursors live on the 0..1 display axes.
        /// cursorXt marks trigger time, cursorYt marks trigger level, and cursorZoom is a
        /// highlighted time span.
        /// </summary>
        private LineAnnotation cursorX1;
        private LineAnnotation cursorX2;
        private LineAnnotation cursorY1;
        private LineAnnotation cursorY2;
        private ArrowAnnotation cursorXt;
        private ArrowAnnotation cursorYt;
        private RectangleAnnotation cursorZoom;

        public PlotModel PlotModel
        {
            get => plotModel;
            private set => Set(ref plotModel, value);
        }

        public string ChartTopText
        {
            get => chartTopText;
            private set => Set(ref chartTopText, value);
        }
        public string ChartBottomText
        {
            get => chartBottomText;
            private set => Set(ref chartBottomText, value);
        }

        public bool VisibleCursorX1
        {
            get => visibleCursorX1;
            set
            {
                // Set returns true only when the value changes, so the annotation is toggled and
                // the readout rebuilt only on a real change. The bottom text shows X values only
                // for visible cursors.
                if (Set(ref visibleCursorX1, value))
                {
                    AddOrRemoveAnnotation(PlotModel, cursorX1, value);
                    UpdateChartBottomText();
                }
            }
        }
        public bool VisibleCursorX2
        {
            get => visibleCursorX2;
            set
            {
                if (Set(ref visibleCursorX2, value))
                {
                    AddOrRemoveAnnotation(PlotModel, cursorX2, value);
                    UpdateChartBottomText();
                }
            }
        }

        public bool VisibleCursorY1
        {
            get => visibleCursorY1;
            set
            {
                if (Set(ref visibleCursorY1, value))
                {
                    // Y cursors do not appear in the bottom readout, so no text refresh is needed
                    // here.
                    AddOrRemoveAnnotation(PlotModel, cursorY1, value);
                }
            }
        }
        public bool VisibleCursorY2
        {
            get => visibleCursorY2;
            set
            {
                if (Set(ref visibleCursorY2, value))
                {
                    AddOrRemoveAnnotation(PlotModel, cursorY2, value);
                }
            }
        }

        public double CursorX1Position
        {
            get => cursorX1Position;
            set
            {
                // Out-of-range input is clamped before comparison, e.g. 1.3 becomes 1. The
                // annotation is moved before listeners are notified.
                value = Math.Min(Math.Max(value, 0), 1);
                if (cursorX1Position != value)
                {
                    cursorX1Position = value;
                    UpdateCursorX1();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Seconds from record start, e.g. 0.25 × 0.004 s = 0.001 s. The setter divides back and
        /// goes through CursorX1Position, so the 0..1 clamp still applies.
        /// </summary>
        private double CursorX1Value
        {
            get => CursorX1Position * DataLengthSeconds;
            set => CursorX1Position = value / DataLengthSeconds;
        }

        public double CursorX2Position
        {
            get => cursorX2Position;
            set
            {
                value = Math.Min(Math.Max(value, 0), 1);
                if (cursorX2Position != value)
                {
                    cursorX2Position = value;
                    UpdateCursorX2();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Same conversion as CursorX1Value, for the second X cursor.
        /// </summary>
        private double CursorX2Value
        {
            get => CursorX2Position * DataLengthSeconds;
            set => CursorX2Position = value / DataLengthSeconds;
        }

        public double CursorY1Position
        {
            get => cursorY1Position;
            set
            {
                value = Math.Min(Math.Max(value, 0), 1);
                if (cursorY1Position != value)
                {
                    cursorY1Position = value;
                    UpdateCursorY1();
                    RaisePropertyChanged();
                }
            }
        }

        public double CursorY2Position
        {
            get => cursorY2Position;
            set
            {
                // Clamped to the 0..1 display range, like the other cursor positions.
                value = Math.Min(Math.Max(value, 0), 1);
                if (cursorY2Position != value)
                {
                    cursorY2Position = value;
                    UpdateCursorY2();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Written only by UpdateDataLengthSeconds.
        /// </summary>
        public double DataLengthSeconds
        {
            get => dataLengthSeconds;
            private set => Set(ref dataLengthSeconds, value);
        }

        public double ZoomMagnification
        {
            get => zoomMagnification;
            set
            {
                // Set's result is ignored, so the x range is recomputed on every assignment. No
                // clamping is done; a magnification of 1 shows the whole record.
                Set(ref zoomMagnification, value);
                UpdateXAxisRange();
            }
        }

        public double ZoomPosition
        {
            get => zoomPosition;
            set
            {
                // A fraction of the record used as the window centre; 0.5 centres the window on
                // the record.
                Set(ref zoomPosition, value);
                UpdateXAxisRange();
            }
        }

        public bool VisibleCursorZoom
        {
            get => visibleCursorZoom;
            set
            {
                if (Set(ref visibleCursorZoom, value))
                {
                    // The zoom rectangle is drawn only while it is in the annotation list.
                    AddOrRemoveAnnotation(PlotModel, cursorZoom, value);
                }
            }
        }

        public double CursorZoomMagnification
        {
            get => cursorZoomMagnification;
            set
            {
                // Uses the same centre/width math as the x range, so the rectangle outlines the
                // span that those zoom values would show.
                Set(ref cursorZoomMagnification, value);
                UpdateCursorZoom();
            }
        }

        public double CursorZoomPosition
        {
            get => cursorZoomPosition;
            set
            {
                Set(ref cursorZoomPosition, value);
                UpdateCursorZoom();
            }
        }

        /// <summary>
        /// Order matters here. The axes must exist before InitializePlot reads their keys, model
        /// must be assigned before AdjustPlotChannelCount reads its settings, and
        /// UpdateDataLengthSeconds runs last because it moves annotations created in
        /// InitializePlot. Zoom defaults are written to the fields directly so UpdateXAxisRange
        /// does not run before xAxis exists.
        /// </summary>
        public ScopeChartViewModel(ScopeModel model)
        {
            PlotModel = new PlotModel();
            ChartTopText = string.Empty;
            ChartBottomText = string.Empty;

            zoomMagnification = 1;
            zoomPosition = 0.5;
            cursorZoomMagnification = 1;
            cursorZoomPosition = 0.5;

            // Only gridlines are drawn: text is transparent and ticks are off. Major lines at 0,
            // 0.5 and 1 with minor lines every 0.1 give the ten vertical divisions that
            // SetAxisRange maps each channel onto.
            yDisplayAxis = new LinearAxis
            {
                Key = "YDisplayAxis",
                Position = AxisPosition.Left,
                StartPosition = 0,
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
                IsPanEnabled = false,
                IsZoomEnabled = false,
                TitlePosition = 0,
            };

            // Top 2% strip above the grid where the trigger-time arrow sits.
            yTopSideAxis = new LinearAxis
            {
                Key = "YTopSideAxis",
                Position = AxisPosition.Left,
                StartPosition = 0.98,
                EndPosition = 1,
                Minimum = 0,
                Maximum = 1,
                IsAxisVisible = false,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            };

            // Leaves 2% strips at each side for arrows; its 0.1 minor step gives ten horizontal
            // divisions, which UpdateChartTopText relies on.
            xDisplayAxis = new LinearAxis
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
                IsPanEnabled = false,
                IsZoomEnabled = false,
            };

            xLeftSideAxis = new LinearAxis
            {
                Key = "XLeftSideAxis",
                Position = AxisPosition.Bottom,
                StartPosition = 0,
                EndPosition = 0.02,
                Minimum = 0,
                Maximum = 1,
                IsAxisVisible = false,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            };

            // Right strip hosting the trigger-level arrow.
            xRightSideAxis = new LinearAxis
            {
                Key = "XRightSideAxis",
                Position = AxisPosition.Bottom,
                StartPosition = 0.98,
                EndPosition = 1,
                Minimum = 0,
                Maximum = 1,
                IsAxisVisible = false,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            };

            // Time axis in seconds. Minimum and Maximum are filled in by UpdateXAxisRange.
            xAxis = new LinearAxis
            {
                Key = "XAxis",
                Position = AxisPosition.Bottom,
                StartPosition = 0.02,
                EndPosition = 0.98,
                IsAxisVisible = false,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            };

            this.model = model;
            InitializePlot();
            AdjustPlotChannelCount();

            UpdateDataLengthSeconds();
        }

        /// <summary>
        /// Adds the axes and the two trigger arrows permanently. The four line cursors and the zoom
        /// rectangle are only created here; they enter the plot through AddOrRemoveAnnotation when
        /// their Visible property turns on. Their initial X and Y are replaced by the Update
        /// methods.
        /// </summary>
        private void InitializePlot()
        {
            PlotModel.IsLegendVisible = false;
            PlotModel.LegendOrientation = LegendOrientation.Horizontal;
            PlotModel.LegendPlacement = LegendPlacement.Outside;
            PlotModel.LegendPosition = LegendPosition.RightTop;
            PlotModel.LegendBackground = OxyColor.FromAColor(200, OxyColors.White);
            PlotModel.LegendBorder = OxyColors.Black;
            PlotModel.PlotAreaBorderColor = OxyColors.Transparent;
            PlotModel.Background = OxyColors.Black;

            PlotModel.Axes.Add(yDisplayAxis);
            PlotModel.Axes.Add(yTopSideAxis);
            PlotModel.Axes.Add(xDisplayAxis);
            PlotModel.Axes.Add(xLeftSideAxis);
            PlotModel.Axes.Add(xRightSideAxis);
            PlotModel.Axes.Add(xAxis);

            cursorX1 = new LineAnnotation
            {
                Type = LineAnnotationType.Vertical,
                XAxisKey = xAxis.Key,
                YAxisKey = yDisplayAxis.Key,
                LineStyle = LineStyle.Dash,
                Color = OxyColors.Gold,
                X = 0.2,
                StrokeThickness = 1.5,
            };
            // Dragging the annotation feeds positions back through the matching property setter.
            RegisterCursorMouseEvent(cursorX1, CursorX1MoveAction);

            cursorX2 = new LineAnnotation
            {
                Type = LineAnnotationType.Vertical,
                XAxisKey = xAxis.Key,
                YAxisKey = yDisplayAxis.Key,
                LineStyle = LineStyle.LongDashDot,
                Color = OxyColors.Gold,
                X = 0.8,
                StrokeThickness = 1.5,
            };
            RegisterCursorMouseEvent(cursorX2, CursorX2MoveAction);

            cursorY1 = new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                XAxisKey = xDisplayAxis.Key,
                YAxisKey = yDisplayAxis.Key,
                LineStyle = LineStyle.Dash,
                Color = OxyColors.Gold,
                Y = 0.2,
                StrokeThickness = 1.5,
            };
            RegisterCursorMouseEvent(cursorY1, CursorY1MoveAction);

            cursorY2 = new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                XAxisKey = xDisplayAxis.Key,
                YAxisKey = yDisplayAxis.Key,
                LineStyle = LineStyle.LongDashDot,
                Color = OxyColors.Gold,
                Y = 0.8,
                StrokeThickness = 1.5,
            };
            RegisterCursorMouseEvent(cursorY2, CursorY2MoveAction);

            // The end point's X is in seconds on xAxis and is set by UpdateCursorXt. The (0,1)
            // screen vector points the arrow down toward the waveform area.
            cursorXt = new ArrowAnnotation
            {
                XAxisKey = xAxis.Key,
                YAxisKey = yTopSideAxis.Key,
                LineStyle = LineStyle.Solid,
                StrokeThickness = 2,
                HeadWidth = 6,
                Color = OxyColors.White,
                EndPoint = new DataPoint(0.5, 0),
                ArrowDirection = new ScreenVector(0, 1),
            };
            PlotModel.Annotations.Add(cursorXt);

            // The end point's Y is replaced by UpdateCursorYt, which may also move the arrow onto
            // a channel's Y axis.
            cursorYt = new ArrowAnnotation
            {
                XAxisKey = xRightSideAxis.Key,
                YAxisKey = yDisplayAxis.Key,
                LineStyle = LineStyle.Solid,
                StrokeThickness = 2,
                HeadWidth = 6,
                Color = OxyColors.White,
                EndPoint = new DataPoint(0, 0.5),
                ArrowDirection = new ScreenVector(-1, 0),
            };
            PlotModel.Annotations.Add(cursorYt);

            // Only the X bounds are set, by UpdateCursorZoom; the Y bounds keep the library
            // defaults.
            cursorZoom = new RectangleAnnotation
            {
                XAxisKey = xAxis.Key,
                YAxisKey = yDisplayAxis.Key,
                Fill = OxyColor.FromArgb(50, 0x87, 0xCE, 0xEB),
                Stroke = OxyColor.FromArgb(200, 0x87, 0xCE, 0xEB),
                StrokeThickness = 2,
            };
        }

        /// <summary>
        /// Left mouse down doubles the stroke as a grab highlight and marks the event handled, so
        /// OxyPlot routes the following moves and release to this annotation. Mouse up halves the
        /// stroke back. InvalidatePlot(false) redraws without refreshing series data.
        /// </summary>
        private static void RegisterCursorMouseEvent(LineAnnotation line, Action<DataPoint> moveAction)
        {
            line.MouseDown += (sender, e) =>
            {
                if (e.ChangedButton != OxyMouseButton.Left)
                    return;

                line.StrokeThickness *= 2;
                line.PlotModel.InvalidatePlot(false);

                e.Handled = true;
            };

            line.MouseMove += (sender, e) =>
            {
                // InverseTransform uses the annotation's own axes, giving seconds for X cursors
                // and 0..1 for Y cursors.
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

        private void CursorX1MoveAction(DataPoint point)
        {
            // Dragging cannot go past the visible window, e.g. a pointer at 0.0025 s with a window
            // of 0..0.002 s gives 0.002. The setter then converts to a fraction and clamps it to
            // 0..1.
            CursorX1Value = Math.Min(Math.Max(point.X, xAxis.Minimum), xAxis.Maximum);
        }

        private void CursorX2MoveAction(DataPoint point)
        {
            CursorX2Value = Math.Min(Math.Max(point.X, xAxis.Minimum), xAxis.Maximum);
        }

        private void CursorY1MoveAction(DataPoint point)
        {
            // The point is already in 0..1 display units, and the position setter clamps it.
            CursorY1Position = point.Y;
        }

        private void CursorY2MoveAction(DataPoint point)
        {
            CursorY2Position = point.Y;
        }

        /// <summary>
        /// The index must be valid for both Series and Settings.Channels. This refreshes range,
        /// visibility and color from one channel's settings.
        /// </summary>
        public void UpdateChannel(int index)
        {
            var line = PlotModel.Series[index] as LineSeries;
            var channel = model.Settings.Channels[index];

            SetAxisRange(line.YAxis, channel);
            line.IsVisible = channel.Visible;
            line.Color = channel.Color.ToOxyColor();

            PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Maps the channel onto ten divisions, with Position shifting where zero sits and Offset
        /// shifting both ends. Example: Position 0.5, 2 per division, Offset 0 gives −10..10; with
        /// Offset 1 it gives −11..9.
        /// </summary>
        private static void SetAxisRange(Axis axis, ScopeChannel channel)
        {
            axis.Minimum = (0 - channel.Position * 10) * channel.ValuePerDivision - channel.Offset;
            axis.Maximum = (10 - channel.Position * 10) * channel.ValuePerDivision - channel.Offset;
        }

        /// <summary>
        /// The Contains checks keep an annotation from being added twice or removed when absent.
        /// The plot is redrawn either way.
        /// </summary>
        private static void AddOrRemoveAnnotation(PlotModel plotModel, Annotation annotation, bool flag)
        {
            if (flag)
            {
                if (!plotModel.Annotations.Contains(annotation))
                    plotModel.Annotations.Add(annotation);
            }
            else
            {
                if (plotModel.Annotations.Contains(annotation))
                    plotModel.Annotations.Remove(annotation);
            }

            plotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Series and channels are matched by index. Surplus series are removed along with their
        /// axes, an existing axis is reused by key or created, every axis range is refreshed, and
        /// series are created only for new indices.
        /// </summary>
        public void AdjustPlotChannelCount()
        {
            var models = model.Settings.Channels;

            // Removal walks down from the end so the remaining indices stay valid.
            for (int i = PlotModel.Series.Count - 1; i >= models.Count; i--)
            {
                var axis = (PlotModel.Series[i] as DataPointSeries).YAxis;

                PlotModel.Series.RemoveAt(i);
                PlotModel.Axes.Remove(axis);
            }

            for (int i = 0; i < models.Count; i++)
            {
                var channel = models[i];

                var key = $"YAxis{i}";
                // An axis may already exist from an earlier call, so it is looked up by key before
                // one is created.
                var axis = PlotModel.Axes.FirstOrDefault(a => a.Key == key);
                if (axis == null)
                {
                    // Invisible, but spans the same height as the display grid so channel values
                    // line up with the divisions and the Y cursors.
                    axis = new LinearAxis
                    {
                        Key = key,
                        Position = AxisPosition.Left,
                        StartPosition = yDisplayAxis.StartPosition,
                        EndPosition = yDisplayAxis.EndPosition,
                        IsAxisVisible = false,
                        IsPanEnabled = false,
                        IsZoomEnabled = false,
                    };
                    PlotModel.Axes.Add(axis);
                }
                SetAxisRange(axis, channel);

                // New series start with a numeric title; UpdateChartData replaces it with the
                // channel name.
                if (i >= PlotModel.Series.Count)
                {
                    var series = new ScopeLineSeries
                    {
                        Title = (i + 1).ToString(),
                        XAxisKey = xAxis.Key,
                        YAxisKey = key,
                        CanTrackerInterpolatePoints = false,
                        Color = channel.Color.ToOxyColor(),
                    };
                    PlotModel.Series.Add(series);
                }
            }

            ((IPlotModel)PlotModel).Update(true);

            // The forced model update above resolves each series' ActualColor. Writing it back to
            // both the series and the channel settings keeps the chart and the model on the same
            // color, including colors the library picked itself.
            for (int i = 0; i < models.Count; i++)
            {
                var series = PlotModel.Series[i] as LineSeries;

                series.Color = series.ActualColor;

                models[i].Color = series.ActualColor.ToColor();
                series.IsVisible = models[i].Visible;
            }

            // The trigger source series or axis may have changed, so both trigger arrows are
            // re-placed.
            UpdateCursorXt();
            UpdateCursorYt();
        }

        /// <summary>
        /// Pins the line a hair (1e-5 of the window width) inside the visible range, so a cursor
        /// outside the window is still drawn and can be grabbed at the edge. The readout uses the
        /// unpinned CursorX1Value.
        /// </summary>
        private void UpdateCursorX1()
        {
            var delta = (xAxis.Maximum - xAxis.Minimum) * 0.00001;
            cursorX1.X = Math.Min(Math.Max(CursorX1Value, xAxis.Minimum + delta), xAxis.Maximum - delta);
            UpdateChartBottomText();

            PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Same edge pinning as UpdateCursorX1, for the second X cursor.
        /// </summary>
        private void UpdateCursorX2()
        {
            var delta = (xAxis.Maximum - xAxis.Minimum) * 0.00001;
            cursorX2.X = Math.Min(Math.Max(CursorX2Value, xAxis.Minimum + delta), xAxis.Maximum - delta);
            UpdateChartBottomText();

            PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// A constant margin is enough because the display axis is always 0..1.
        /// </summary>
        private void UpdateCursorY1()
        {
            const double delta = 0.00001;
            cursorY1.Y = Math.Min(Math.Max(cursorY1Position, 0 + delta), 1 - delta);

            PlotModel.InvalidatePlot(false);
        }

        private void UpdateCursorY2()
        {
            const double delta = 0.00001;
            cursorY2.Y = Math.Min(Math.Max(cursorY2Position, 0 + delta), 1 - delta);

            PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Trigger.Position is a record fraction, e.g. 0.5 × 0.004 s puts the arrow at 0.002 s. It
        /// reads the live Settings trigger but the buffered duration. It needs cursorXt already
        /// added to the plot.
        /// </summary>
        public void UpdateCursorXt()
        {
            var position = model.Settings.Trigger.Position * DataLengthSeconds;
            cursorXt.EndPoint = new DataPoint(position, 0);
            cursorXt.PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// The trigger level is in the source channel's units, so the arrow moves onto that
        /// channel's Y axis and takes its color. A source index beyond the series count falls back
        /// to the display axis in white. The time arrow is recolored to match.
        /// </summary>
        public void UpdateCursorYt()
        {
            var level = model.Settings.Trigger.Level;
            var source = model.Settings.Trigger.Source;

            if (source < PlotModel.Series.Count)
            {
                var series = PlotModel.Series[source] as LineSeries;
                cursorYt.YAxisKey = series.YAxisKey;
                cursorYt.EndPoint = new DataPoint(0, level);
                cursorYt.Color = series.ActualColor;
                cursorXt.Color = series.ActualColor;
            }
            else
            {
                cursorYt.YAxisKey = yDisplayAxis.Key;
                cursorYt.EndPoint = new DataPoint(0, level);
                cursorYt.Color = OxyColors.White;
                cursorXt.Color = OxyColors.White;
            }

            cursorYt.PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Binds only indices present in all three collections, so a mismatch between captured
        /// data, series and buffered channels cannot index out of range. InvalidatePlot(true) makes
        /// the series reread their data. The duration is recomputed last because the buffered time
        /// base may have changed.
        /// </summary>
        public void UpdateChartData()
        {
            var length = Math.Min(
                Math.Min(model.WaveData.Count, PlotModel.Series.Count),
                model.BufferedSettings.Channels.Count);
            for (int i = 0; i < length; i++)
            {
                var data = model.WaveData[i];
                var line = PlotModel.Series[i] as ScopeLineSeries;
                var channel = model.BufferedSettings.Channels[i];

                line.PointsSource = data;
                line.PointsSourceTickX = model.BufferedSettings.Time.SamplingPeriodMicrosecond * 1e-6;
                // Each title pairs the channel number with its variable name, e.g. index 0 gives
                // "CH1: ..." followed by that name.
                line.Title = $"CH{i + 1}: {channel.VariableInfo.ActualName}";
            }

            PlotModel.InvalidatePlot(true);

            UpdateDataLengthSeconds();
        }

        /// <summary>
        /// The duration spans first to last sample, e.g. 1000 samples at 10 µs give 999 × 1e-5 =
        /// 0.00999 s. Everything tied to xAxis is then refreshed.
        /// </summary>
        private void UpdateDataLengthSeconds()
        {
            var recordLength = model.BufferedSettings.Time.RecordLength;
            var period = model.BufferedSettings.Time.SamplingPeriodMicrosecond * 1e-6;
            DataLengthSeconds = (recordLength - 1) * period;

            UpdateXAxisRange();
        }

        /// <summary>
        /// Example: 0.01 s of data at position 0.5 and magnification 4 gives centre 0.005 s, width
        /// 0.0025 s and range 0.00375..0.00625 s.
        /// </summary>
        private void UpdateXAxisRange()
        {
            var position = DataLengthSeconds * ZoomPosition;
            var length = DataLengthSeconds / ZoomMagnification;
            var radius = length * 0.5;
            xAxis.Minimum = position - radius;
            xAxis.Maximum = position + radius;
            
            // The filter limits reach one sample period past each edge, so the samples just
            // outside the window are kept and the trace runs to the border.
            const int samplingPeriodMargin = 1;
            var samplingPeriod = model.BufferedSettings.Time.SamplingPeriodMicrosecond * 1e-6;
            xAxis.FilterMinValue = xAxis.Minimum - samplingPeriod * samplingPeriodMargin;
            xAxis.FilterMaxValue = xAxis.Maximum + samplingPeriod * samplingPeriodMargin;

            // Cursor pinning, the trigger arrow and the s/div readout all depend on the new range,
            // so they are refreshed here.
            UpdateCursorX1();
            UpdateCursorX2();

            UpdateCursorXt();

            UpdateChartTopText();

            PlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Same centre/width math as UpdateXAxisRange. The redraw is skipped while the rectangle is
        /// hidden.
        /// </summary>
        private void UpdateCursorZoom()
        {
            var position = DataLengthSeconds * CursorZoomPosition;
            var length = DataLengthSeconds / CursorZoomMagnification;
            var radius = length * 0.5;
            cursorZoom.MinimumX = position - radius;
            cursorZoom.MaximumX = position + radius;

            if (VisibleCursorZoom)
                PlotModel.InvalidatePlot(false);
        }

        private static string GetStatusString(ScopeRunStatus status)
        {
            // Looks the status up in the label table and uses the enum name when no label exists.
            return runStatusStrings.ContainsKey(status) ? runStatusStrings[status] : status.ToString();
        }

        /// <summary>
        /// Divides the window by the ten grid divisions, e.g. 0.0025 s / 10 = 250 µs/div. A NaN
        /// width shows as "---". The sample period comes from the buffered time base.
        /// </summary>
        public void UpdateChartTopText()
        {
            var period = model.BufferedSettings.Time.SamplingPeriodMicrosecond * 1e-6;
            var timeDiv = (xAxis.Maximum - xAxis.Minimum) * 0.1;
            ChartTopText = $"{(!double.IsNaN(timeDiv) ? Common.EngineeringNotation.ToString(timeDiv) : "---")}s/div, " +
                           $"{Common.EngineeringNotation.ToString(period)}s/S, " +
                           $"{GetStatusString(model.RunStatus)}";
        }

        /// <summary>
        /// A hidden cursor contributes NaN, which flows into deltaX, so dX and 1/dX also show
        /// "---". Example: X1 0.003 s and X2 0.001 s give dX 0.002 s and 1/dX 500 Hz.
        /// </summary>
        public void UpdateChartBottomText()
        {
            double x1 = VisibleCursorX1 ? CursorX1Value : double.NaN;
            double x2 = VisibleCursorX2 ? CursorX2Value : double.NaN;
            double deltaX = (x1 - x2);
            ChartBottomText = $"X1={(!double.IsNaN(x1) ? Common.EngineeringNotation.ToString(x1) : "---")}s, " +
                              $"X2={(!double.IsNaN(x2) ? Common.EngineeringNotation.ToString(x2) : "---")}s, " +
                              $"dX={(!double.IsNaN(deltaX) ? Common.EngineeringNotation.ToString(deltaX) : "---")}s, " +
                              $"1/dX={(!double.IsNaN(deltaX) ? Common.EngineeringNotation.ToString(1 / deltaX) : "---")}Hz";
        }

        /// <summary>
        /// Converts the fraction to a sample index, e.g. 0.25 × 999 = 249.75 rounds to 250. A
        /// channel with fewer samples yields NaN. Select is deferred, so the data is read when the
        /// result is enumerated, while the index is fixed now.
        /// </summary>
        public IEnumerable<double> GetCursorX1Values()
        {
            var x1Index = (int)Math.Round(CursorX1Position * (model.BufferedSettings.Time.RecordLength - 1));
            return model.WaveData.Select(data => x1Index < data.Count ? data[x1Index] : double.NaN);
        }

        /// <summary>
        /// Same index conversion as GetCursorX1Values, for the second X cursor.
        /// </summary>
        public IEnumerable<double> GetCursorX2Values()
        {
            var x2Index = (int)Math.Round(CursorX2Position * (model.BufferedSettings.Time.RecordLength - 1));
            return model.WaveData.Select(data => x2Index < data.Count ? data[x2Index] : double.NaN);
        }

        /// <summary>
        /// Maps the 0..1 cursor onto each series' own axis, including hidden series, e.g. 0.2 on
        /// −10..10 gives −6. The axis ranges are read lazily, at enumeration.
        /// </summary>
        public IEnumerable<double> GetCursorY1Values()
        {
            return PlotModel.Series.Select(series =>
            {
                var axis = (series as DataPointSeries).YAxis;
                return CursorY1Position * (axis.Maximum - axis.Minimum) + axis.Minimum;
            });
        }

        /// <summary>
        /// Same mapping as GetCursorY1Values, for the second Y cursor.
        /// </summary>
        public IEnumerable<double> GetCursorY2Values()
        {
            return PlotModel.Series.Select(series =>
            {
                var axis = (series as DataPointSeries).YAxis;
                return CursorY2Position * (axis.Maximum - axis.Minimum) + axis.Minimum;
            });
        }
    }
}
