/*
 * Builds and refreshes an OxyPlot chart of FFT magnitudes for one scope channel. The constructor
 * creates two linear axes and one line series, keeps the shared ScopeModel and ScopeFft, then
 * attaches the axes and series to the PlotModel once. UpdateChartData reads the FFT source channel
 * and vertical scale from the model settings. It binds the FFT magnitude list to the series,
 * rescales both axes around the data and redraws. The reset-zoom command returns the axes to the
 * limits set by the last update, and two static helpers convert colors between WPF and OxyPlot.
 */
using System;
using System.Linq;
using System.Windows.Media;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Controls;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models.Fft;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using OxyPlot;
using OxyPlot.Axes;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.ViewModels
{
    public class ScopeFftChartViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Holds the settings that UpdateChartData reads on every call, so settings changes take
        /// effect at the next update.
        /// </summary>
        private ScopeModel model;
        /// <summary>
        /// Supplies MagnitudeData and FrequencyResolution, which are read again on each update.
        /// </summary>
        private ScopeFft fft;

        private PlotModel plotModel;
        private string chartTopText;
        private string chartBottomText;

        private LinearAxis yAxis;
        private LinearAxis xAxis;
        /// <summary>
        /// The only series on the chart; each update rebinds its points, title and color instead of
        /// creating a new series.
        /// </summary>
        private ScopeLineSeries series;

        private RelayCommand resetZoomCommand;

        #endregion
        
        #region Properties

        public PlotModel PlotModel
        {
            get { return this.plotModel; }
            private set { this.Set(() => this.PlotModel, ref this.plotModel, value); }
        }

        public string ChartTopText
        {
            get { return this.chartTopText; }
            private set { this.Set(() => this.ChartTopText, ref this.chartTopText, value); }
        }

        public string ChartBottomText
        {
            get { return this.chartBottomText; }
            private set { this.Set(() => this.ChartBottomText, ref this.chartBottomText, value); }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The axes and series must exist before InitializePlot runs, because it adds them to the
        /// PlotModel. The backing fields are assigned directly, so no property-change notifications
        /// fire during construction.
        /// </summary>
        public ScopeFftChartViewModel(ScopeModel model, ScopeFft fft)
        {
            this.plotModel = new PlotModel();
            this.chartTopText = string.Empty;
            this.chartBottomText = string.Empty;


            this.yAxis = new LinearAxis()
            {
                Key = "YAxis",
                Title = "Magnitude",
                Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColors.Gray,
                MinorGridlineStyle = LineStyle.None,
                MinorGridlineColor = OxyColors.Gray,
                MinorTickSize = 0.0,
                TickStyle = TickStyle.Inside,
                IntervalLength = 20,
                AxislineColor = OxyColors.LightGray,
                TicklineColor = OxyColors.LightGray,
                ExtraGridlineColor = OxyColors.LightGray,
                TextColor = OxyColors.LightGray,
                TitleColor = OxyColors.LightGray,
            };

            this.xAxis = new LinearAxis()
            {
                Key = "XAxis",
                Title = "Frequency [Hz]",
                Position = AxisPosition.Bottom,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColors.Gray,
                MinorGridlineStyle = LineStyle.None,
                MinorGridlineColor = OxyColors.Gray,
                MinorTickSize = 0.0,
                TickStyle = TickStyle.Inside,
                IntervalLength = 40,
                AxislineColor = OxyColors.LightGray,
                TicklineColor = OxyColors.LightGray,
                ExtraGridlineColor = OxyColors.LightGray,
                TextColor = OxyColors.LightGray,
                TitleColor = OxyColors.LightGray,
            };

            this.series = new ScopeLineSeries()
            {
                CanTrackerInterpolatePoints = false,
            };

            this.model = model;
            this.fft = fft;

            this.InitializePlot();
        }

        #endregion
        
        #region Methods

        private void InitializePlot()
        {
            this.PlotModel.IsLegendVisible = false;
            this.PlotModel.LegendOrientation = LegendOrientation.Horizontal;
            this.PlotModel.LegendPlacement = LegendPlacement.Outside;
            this.PlotModel.LegendPosition = LegendPosition.RightTop;
            this.PlotModel.LegendBackground = OxyColor.FromAColor(200, OxyColors.White);
            this.PlotModel.LegendBorder = OxyColors.Black;

            this.PlotModel.PlotAreaBorderColor = OxyColors.White;

            this.PlotModel.Background = OxyColors.Black;

            this.PlotModel.Axes.Add(this.yAxis);
            this.PlotModel.Axes.Add(this.xAxis);
            this.PlotModel.Series.Add(this.series);
        }

        /// <summary>
        /// Does nothing if the FFT source index is not below the count of both the current and
        /// buffered channel lists, so the chart keeps its previous data.
        /// </summary>
        public void UpdateChartData()
        {
            int sourceChannel = this.model.Settings.Fft.Source;
            ScopeFftVerticalScale verticalScale = this.model.Settings.Fft.VerticalScale;
            var channelSettings = this.model.Settings.Channels;
            var bufferedChannelSettings = this.model.BufferedSettings.Channels;

            // Both lists are checked because the color comes from the current settings and the
            // displayed name comes from the buffered settings.
            if (sourceChannel < channelSettings.Count &&
                sourceChannel < bufferedChannelSettings.Count)
            {
                var settings = channelSettings[sourceChannel];
                var bufferedSettings = bufferedChannelSettings[sourceChannel];
                var magnitudeList = this.fft.MagnitudeData;
                double frequencyResolution = this.fft.FrequencyResolution;

                this.series.PointsSource = magnitudeList;
                this.series.PointsSourceTickX = frequencyResolution;
                // The source index is zero-based but shown one-based, so source 0 gives a title of
                // "CH1: " followed by the variable name.
                this.series.Title = string.Format("CH{0}: {1}", sourceChannel + 1, bufferedSettings.VariableInfo.ActualName);
                this.series.Color = ToOxyColor(settings.Color);

                if (magnitudeList.Count > 0)
                {
                    this.xAxis.Minimum = 0;
                    // Puts the last bin at resolution × (count − 1) and adds 1% of margin. For
                    // example, 10 Hz resolution and 513 points puts the last bin at 5120 Hz and
                    // the maximum at 5171.2 Hz. The absolute limits are pinned so panning and
                    // zooming cannot leave this range.
                    this.xAxis.Maximum = frequencyResolution * (magnitudeList.Count - 1) * 1.01;
                    this.xAxis.AbsoluteMaximum = this.xAxis.Maximum;
                    this.xAxis.AbsoluteMinimum = this.xAxis.Minimum;

                    var min = magnitudeList.Min();
                    var max = magnitudeList.Max();
                    var range = max - min;
                    // A flat spectrum gives a range near zero, so 1.0 is used to keep a visible
                    // span. If every value is 3, the axis runs from 2.99 to 3.05.
                    if (range < 100 * double.Epsilon)
                    {
                        range = 1.0;
                    }

                    // Pads the axis 1% below the minimum and 5% above the maximum. With min 0 and
                    // max 40 the axis runs from −0.4 to 42.
                    this.yAxis.Minimum = min - (range * 0.01);
                    this.yAxis.Maximum = max + (range * 0.05);
                    this.yAxis.AbsoluteMaximum = this.yAxis.Maximum;
                    this.yAxis.AbsoluteMinimum = this.yAxis.Minimum;
                }
                else
                {
                    // With no magnitudes, both axes fall back to a fixed 0 to 100 range.
                    this.xAxis.Minimum = 0;
                    this.xAxis.Maximum = 100;
                    this.xAxis.AbsoluteMaximum = this.xAxis.Maximum;
                    this.xAxis.AbsoluteMinimum = this.xAxis.Minimum;

                    this.yAxis.Minimum = 0;
                    this.yAxis.Maximum = 100;
                    this.yAxis.AbsoluteMaximum = this.yAxis.Maximum;
                    this.yAxis.AbsoluteMinimum = this.yAxis.Minimum;
                }

                // Only the axis label changes here; the magnitudes are plotted exactly as the FFT
                // delivers them.
                switch (verticalScale)
                {
                    case ScopeFftVerticalScale.Rms:
                        this.yAxis.Title = "Magnitude [rms]";
                        break;

                    case ScopeFftVerticalScale.DecibelRms:
                        this.yAxis.Title = "Magnitude [dBrms]";
                        break;

                    default:
                        this.yAxis.Title = "Magnitude";
                        break;
                }

                // Passing true makes OxyPlot reload the series data as well as redraw.
                this.PlotModel.InvalidatePlot(true);
            }
        }

        #endregion

        #region Commands

        public RelayCommand ResetZoomCommand
        {
            get
            {
                // Created on first access and cached, so bindings always get the same command
                // instance.
                return this.resetZoomCommand ?? (this.resetZoomCommand = new RelayCommand(this.ExecuteResetZoom));
            }
        }

        private void ExecuteResetZoom()
        {
            // Reset discards the user's zoom and pan, which brings back the Minimum and Maximum
            // from the last UpdateChartData. Only a redraw without a data reload follows.
            this.xAxis.Reset();
            this.yAxis.Reset();
            this.PlotModel.InvalidatePlot(false);
        }

        #endregion

        #region Statics

        #region ColorTranslations

        /// <summary>
        /// Wpf Color structure を OxyColor に変換する
        /// </summary>
        public static OxyColor ToOxyColor(System.Windows.Media.Color color)
        {
            // Copies the alpha, red, green and blue channels unchanged.
            return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// OxyColor を Wpf Color structure に変換する
        /// </summary>
        public static System.Windows.Media.Color ToColor(OxyColor c)
        {
            // Converts in the opposite direction, so a round trip keeps all four channels.
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        #endregion

        #endregion
    }
}
