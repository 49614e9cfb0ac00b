/*
 * Computes a single-sided spectrum for one recorded channel of the owning model. UpdateFftData
 * reads settings and ring-buffered wave data from the model. It puts the samples in time order,
 * cuts them to the whole record, the zoom window or the cursor span, applies the chosen window,
 * and runs the MathNet forward FFT. It then publishes MagnitudeData and FrequencyResolution. The
 * constructor computes once; UpdateFftData has to be called again after data or settings change.
 * Scaled window coefficients are cached for as long as the window type and length stay the same.
 */
using BrabeLia.Scope.ScopeApp.Models;
using MathNet.Numerics.IntegralTransforms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Xml.Serialization;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models.Fft
{
    /// <summary>
    /// FFT演算を行います。
    /// </summary>
    public class ScopeFft
    {
        /// <summary>
        /// このFFT演算クラスが属するモデルを取得します。
        /// </summary>
        private ScopeModel model;

        /// <summary>
        /// 窓関数のキャッシュを取得します。
        /// </summary>
        private WindowCache windowCache = null;

        /// <summary>
        /// FFT演算により得られる周波数に対する振幅の値のリスト。
        /// </summary>
        public List<double> MagnitudeData { get; private set; }

        /// <summary>
        /// FFT演算により得られる周波数分解能。
        /// </summary>
        public double FrequencyResolution { get; private set; }

        /// <summary>
        /// デフォルトの設定を使用して<see cref="ScopeFft"/>クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="model">ScopeFftが属する<see cref="ScopeModel"/>インスタンス。</param>
        public ScopeFft(ScopeModel model)
        {
            this.model = model;
            UpdateFftData();
        }

        /// <summary>
        /// 現在の設定でFFTを実行し、<see cref="MagnitudeData"/>と<see cref="FrequencyResolution"/>を更新します。
        /// </summary>
        public void UpdateFftData()
        {
            int source = model.Settings.Fft.Source;
            var dataset = model.WaveData;
            // When FFT is disabled, the source index is past the last channel, or the channel is
            // empty, the result is an empty MagnitudeData and a resolution of 1.0.
            if (model.Settings.Fft.IsEnabled && source < dataset.Count && dataset[source].Count > 0)
            {
                IEnumerable<double> data = dataset[source];
                int dataCount = dataset[source].Count;
                // The ring index is treated as the position of the oldest sample. With 8 samples
                // and ring index 3, the order becomes 3..7 followed by 0..2.
                int ringIndex = model.WaveDataRingIndex;
                // The sampling period is stored in microseconds; multiplying by 1e-6 gives
                // seconds.
                double sampleInterval = model.BufferedSettings.Time.SamplingPeriodMicrosecond * 1e-6;

                // Ringbuffer reordering
                data = data.Skip(ringIndex).Concat(data.Take(ringIndex));

                // Data clip
                data = ClipData(data, ref dataCount);

                // Windowing
                data = WindowingData(data, dataCount);

                // FFT scaling factor
                double scalingFactor = 2.0 / dataCount;

                // FFT apply
                var spectrum = data.Select(v => new Complex(v * scalingFactor, 0)).ToArray();
                // The input was multiplied by 2/N beforehand and no scaling is applied here, so a
                // sine of peak A gives a bin of about A. For N=8 and A=1 on bin 1, the raw
                // magnitude is 4, and 4 × 2/8 = 1.
                Fourier.Forward(spectrum, FourierOptions.NoScaling);
                // The DC bin has no mirrored half, so the factor 2 is undone. A constant 3 gives
                // 3N × 2/N = 6, halved to 3.
                spectrum[0] *= 0.5;
                // Bins 0 to N/2 are kept. N=8 gives 5 bins.
                int halfPoint = dataCount / 2 + 1;
                // For an even N above 1 the last kept bin, N/2, is the Nyquist bin, which has no
                // mirrored half either.
                if ((dataCount & 1) == 0 && dataCount > 1)
                {
                    spectrum[halfPoint - 1] *= 0.5;
                }

                for (int i = halfPoint; i < dataCount; i++)
                {
                    spectrum[i] = 0;
                }

                // Output
                double freqResolution = 1.0 / (dataCount * sampleInterval);

                // Each bin except DC is divided by √2 to turn a sine's peak into its RMS, so 1.0
                // becomes about 0.707. The DC value already equals its RMS.
                double sqrt1_2 = 1 / Math.Sqrt(2);
                Func<double, double> scaleFunc = GetScaleFunc(model.Settings.Fft.VerticalScale);
                List<double> list = new List<double>(halfPoint);
                list.Add(scaleFunc(spectrum[0].Magnitude));
                list.AddRange(spectrum.Take(halfPoint).Skip(1).Select(v => scaleFunc(v.Magnitude * sqrt1_2)));
                MagnitudeData = list;

                // Bin spacing is 1/(N·dt). For example, 1000 samples at 10 µs give 100 Hz.
                FrequencyResolution = freqResolution;
            }
            else
            {
                MagnitudeData = new List<double>();
                FrequencyResolution = 1.0;
            }
        }

        /// <summary>
        /// Returns the selected span and writes its length back through dataCount. That length is
        /// rounded down to even unless it is 1. Zoom and cursor positions are fractions of the
        /// record, from 0 to 1.
        /// </summary>
        private IEnumerable<double> ClipData(IEnumerable<double> data, ref int dataCount)
        {
            switch (model.Settings.Fft.HorizontalScope)
            {
                case ScopeFftHorizontalScope.All: // No clip
                default:
                    // For example, 1001 samples become 1000, and the last sample is dropped.
                    if (((dataCount & 1) != 0) && dataCount > 1)
                    {
                        dataCount &= ~1;
                        data = data.Take(dataCount);
                    }
                    break;

                case ScopeFftHorizontalScope.Zoom:
                    double position = model.Settings.Zoom.Position;
                    // Position 0.5 at magnification 4 gives the span 0.375 to 0.625. With 1001
                    // samples that is indices 375 to 625, 251 samples, cut to 250.
                    double range = 0.5 / model.Settings.Zoom.Magnification;
                    double zoomMin = Math.Max(position - range, 0);
                    double zoomMax = Math.Min(position + range, 1);
                    int zoomMinIndex = GetCursorXIndex(zoomMin, dataCount);
                    int zoomMaxIndex = GetCursorXIndex(zoomMax, dataCount);
                    dataCount = zoomMaxIndex - zoomMinIndex + 1;
                    if (dataCount > 1)
                    {
                        dataCount &= ~1;
                    }
                    data = data.Skip(zoomMinIndex).Take(dataCount);
                    break;

                case ScopeFftHorizontalScope.CursorX:
                    double cursorX1 = model.Settings.Cursor.CursorX1Position;
                    double cursorX2 = model.Settings.Cursor.CursorX2Position;
                    // The cursors are swapped so that index1 never exceeds index2, which keeps the
                    // count at 1 or more.
                    if (cursorX1 > cursorX2)
                    {
                        double tmp = cursorX1;
                        cursorX1 = cursorX2;
                        cursorX2 = tmp;
                    }
                    int index1 = GetCursorXIndex(cursorX1, dataCount);
                    int index2 = GetCursorXIndex(cursorX2, dataCount);
                    dataCount = index2 - index1 + 1;
                    if (dataCount > 1)
                    {
                        dataCount &= ~1;
                    }
                    data = data.Skip(index1).Take(dataCount);
                    break;
            }

            return data;
        }

        private static int GetCursorXIndex(double xPosition, int dataCount)
        {
            // Maps a fraction to an index from 0 to N-1. Math.Round rounds midpoints to even, so
            // 0.5 with 10 samples gives 4.5, which rounds to 4.
            return (int)Math.Round(xPosition * (dataCount - 1));
        }

        /// <summary>
        /// Non-rectangular windows are scaled so their coefficients sum to N, a mean of 1. A
        /// windowed sine therefore keeps the same peak magnitude as with no window; for Hann the
        /// factor is about 2.
        /// </summary>
        private IEnumerable<double> WindowingData(IEnumerable<double> data, int dataCount)
        {
            ScopeFftWindowType windowType = model.Settings.Fft.WindowType;
            if (windowType == ScopeFftWindowType.Rectangular)
                return data; // No windowing

            WindowCache cache = windowCache;
            double[] window;
            // The cache holds a single entry. A new span length or window type rebuilds it. The
            // cached array is already scaled, so a reused array must not be scaled again.
            if (cache != null && windowCache.WindowType == windowType && cache.Window.Length == dataCount)
            {
                window = windowCache.Window;
            }
            else
            {
                switch (windowType)
                {
                    case ScopeFftWindowType.Hann:
                        window = MathNet.Numerics.Window.Hann(dataCount);
                        break;
                    case ScopeFftWindowType.Hamming:
                        window = MathNet.Numerics.Window.Hamming(dataCount);
                        break;
                    case ScopeFftWindowType.FlatTop:
                        window = MathNet.Numerics.Window.FlatTop(dataCount);
                        break;
                    default:
                        // An unknown window type leaves the data unwindowed and nothing is cached.
                        return data;
                }

                double scaling = dataCount / window.Sum(); // Magnitude correction scale
                for (int i = 0; i < dataCount; i++)
                {
                    window[i] *= scaling; // rectangular factor is 1.0
                }

                // Type and coefficients are replaced together as one object, so they always match.
                cache = new WindowCache(windowType, window);
                windowCache = cache;
            }

            // The multiplication is deferred until UpdateFftData builds the FFT input array. It
            // uses the local array captured here.
            return data.Select((v, i) => v * window[i]);
        }

        private class WindowCache
        {
            private readonly ScopeFftWindowType windowType;
            private readonly double[] window;

            public ScopeFftWindowType WindowType
            {
                get { return windowType; }
            }

            public double[] Window
            {
                get { return window; }
            }

            public WindowCache(ScopeFftWindowType windowType, double[] window)
            {
                this.windowType = windowType;
                this.window = window;
            }
        }

        /// <summary>
        /// DecibelRms gives 20·log10 of the RMS value: 1.0 gives 0 dB and 0.1 gives -20 dB. A zero
        /// bin gives negative infinity. Rms and unknown values return the input unchanged.
        /// </summary>
        private static Func<double, double> GetScaleFunc(ScopeFftVerticalScale scale)
        {
            switch (scale)
            {
                case ScopeFftVerticalScale.DecibelRms:
                    return v => 20 * Math.Log10(v); // 20 * log10(v)
                case ScopeFftVerticalScale.Rms:
                default:
                    return v => v; // already RMS
            }
        }
    }
}
