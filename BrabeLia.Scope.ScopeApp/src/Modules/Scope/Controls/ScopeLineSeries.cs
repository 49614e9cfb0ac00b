namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using OxyPlot;
    using OxyPlot.Series;

    /// <summary>
    ///     Line series for the scope that preserves its point source.
    /// </summary>
    internal class ScopeLineSeries : LineSeries
    {
        #region Fields

        /// <summary>
        ///     Source from which <see cref="LineSeries.Points" /> are taken.
        /// </summary>
        private ICollection<double> pointsSource;

        /// <summary>
        ///     Horizontal position of #0 in <see cref="PointsSource" />.
        /// </summary>
        private double pointsSourceStartX;

        /// <summary>
        ///     Horizontal distance increment between two adjacent values of
        ///     <see cref="PointsSource" />.
        /// </summary>
        private double pointsSourceTickX;

        /// <summary>
        ///     Index in <see cref="PointsSource" /> where
        ///     <see cref="LineSeries.Points" /> start.
        /// </summary>
        private int pointsRingIndex;

        /// <summary>
        ///     The flag indicating that <see cref="LineSeries.Points" /> are
        ///     to be created from <see cref="PointsSource" />.
        /// </summary>
        private bool isDataUpdated;

        /// <summary>
        ///     Gets the index of the first point that lies to the right of
        ///     the left border of the graph during the last rendering.
        /// </summary>
        private int lastClipStartIndex;

        /// <summary>
        ///     Gets the number of data points inside the visible portion of
        ///     the graph during the last rendering.
        /// </summary>
        private int lastClipInsideCount;

        /// <summary>
        ///     Gets the data points per pixel ratio used during the last
        ///     rendering.
        /// </summary>
        private int lastPointsPerPixel;

        /// <summary>
        ///     Gets the point ring index used during last render.
        /// </summary>
        private int lastPointsRingIndex;

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets or sets the source from which
        ///     <see cref="LineSeries.Points" /> are taken.
        /// </summary>
        /// <value>
        ///     The source from which <see cref="LineSeries.Points" />
        ///     are taken.
        /// </value>
        public ICollection<double> PointsSource
        {
            get
            {
                return pointsSource;
            }

            set
            {
                pointsSource = value;
                // Every setter forces a rebuild on the next render, even if the value is
                // unchanged.
                isDataUpdated = true;
            }
        }

        /// <summary>
        ///     Gets or sets the horizontal position of #0 in
        ///     <see cref="PointsSource" />.
        /// </summary>
        /// <value>
        ///     The horizontal position of #0 in <see cref="PointsSource" />.
        /// </value>
        public double PointsSourceStartX
        {
            get
            {
                return pointsSourceStartX;
            }

            set
            {
                pointsSourceStartX = value;
                isDataUpdated = true;
            }
        }

        /// <summary>
        ///     Gets or sets the horizontal distance increment between two
        ///     adjacent values of <see cref="PointsSource" />.
        /// </summary>
        /// <value>
        ///     The horizontal distance increment between two adjacent
        ///     values of <see cref="PointsSource" />.
        /// </value>
        public double PointsSourceTickX
        {
            get
            {
                return pointsSourceTickX;
            }

            set
            {
                pointsSourceTickX = value;
                isDataUpdated = true;
            }
        }

        /// <summary>
        ///     Gets or sets the point ring index.
        /// </summary>
        /// <value>
        ///     The Index in <see cref="PointsSource" /> where
        ///     <see cref="LineSeries.Points" /> start.
        /// </value>
        public int PointsRingIndex
        {
            get
            {
                return pointsRingIndex;
            }

            set
            {
                pointsRingIndex = value;
                isDataUpdated = true;
            }
        }

        #endregion

        /// <summary>
        ///     Initializes a new instance of the
        ///     <see cref="ScopeLineSeries" /> class.
        /// </summary>
        public ScopeLineSeries()
        {
            // By default, adjacent samples are one x unit apart.
            PointsSourceTickX = 1;
        }

        /// <summary>
        ///     Flags the series to create new <see cref="LineSeries.Points" />
        ///     from the <see cref="PointsSource" /> during the next rendering.
        /// </summary>
        protected override void UpdateData()
        {
            base.UpdateData();

            // Any data update from the base class also forces a rebuild on the next render.
            isDataUpdated = true;
        }

        /// <summary>
        ///     Renders the series on the specified context.
        /// </summary>
        /// <param name="rc">
        ///     The rendering context.
        /// </param>
        public override void Render(IRenderContext rc)
        {
            UpdatePoints();
            base.Render(rc);
        }

        /// <summary>
        ///     Generates <see cref="LineSeries.Points" /> from the
        ///     <see cref="PointsSource" />.
        /// </summary>
        private void UpdatePoints()
        {
            // Makes sure XAxis is set before its range is read below.
            base.VerifyAxes();
            var source = PointsSource;
            if (source == null)
            {
                return;
            }

            // The flag is consumed before any early return, so each change triggers at most one
            // rebuild.
            var isSourceChanged = isDataUpdated;
            isDataUpdated = false;

            var sourceCount = source.Count;

            var startX = PointsSourceStartX;
            var tickX = PointsSourceTickX;

            var ringIndex = PointsRingIndex;
            // Rotates the ring so the oldest sample comes first. For example, with 5 samples and a
            // ring index of 2 the order is 2, 3, 4, 0, 1. The sequence is lazy and is only read
            // when the points are copied below.
            var ringSource = source.Skip(ringIndex).Concat(source.Take(ringIndex));

            IEnumerable<DataPoint> points;

            const int MaxPointsCountToUseAllPoints = 1024;
            // Small sources are drawn whole and let the renderer clip them. They are rebuilt only
            // on data changes, never on zoom.
            if (sourceCount <= MaxPointsCountToUseAllPoints)
            {
                if (!isSourceChanged)
                {
                    return;
                }

                // The lambda captures x and advances it on each element, so the x values are right
                // only if the sequence is enumerated once, from the start.
                var x = startX;
                points = ringSource.Select(
                    y =>
                    {
                        var point = new DataPoint(x, y);
                        x += tickX;
                        return point;
                    });
            }
            else
            {
                // Truncation toward zero picks the sample at or just left of the left border. For
                // example, a minimum of 2.5 with start 0 and tick 1 gives index 2. The clamp keeps
                // a border left of the first sample at index 0.
                var clipStartIndex = Math.Max((int)((XAxis.ActualMinimum - startX) / tickX), 0);
                // Ceiling includes the sample at or just past the right border, so the line
                // reaches the edge. The clamp keeps the index inside the source.
                var clipEndIndex = Math.Min((int)Math.Ceiling((XAxis.ActualMaximum - startX) / tickX), sourceCount - 1);
                var clipInsideCount = clipEndIndex - clipStartIndex + 1;
                var indexToX = new Func<int, double>(i => startX + (clipStartIndex + i) * tickX);

                var visibleSource = ringSource.Skip(clipStartIndex).Take(clipInsideCount);
                var clipWidth = GetClippingRect().Width;
                // Truncated to whole samples, so a fraction is dropped. For example, 10000
                // visible samples over 500 pixels gives 20.
                var pointsPerPixel = (int)(clipInsideCount / clipWidth);

                var isClippingParametersChanged =
                    lastClipStartIndex != clipStartIndex ||
                    lastClipInsideCount != clipInsideCount ||
                    lastPointsPerPixel != pointsPerPixel;

                // The ring index may have wrapped since the last rebuild. For example, going from
                // 990 to 10 in 1000 samples gives -980 + 1000 = 20 new samples.
                var ringGrowth = PointsRingIndex - lastPointsRingIndex;
                if (ringGrowth < 0)
                {
                    ringGrowth += sourceCount;
                }

                // When fewer samples arrived than one pixel holds, the rebuild is skipped. A ring
                // index of 0 always counts as a real change, and so does an unmoved one, which means
                // the source was replaced or changed in place.
                var isFewVisibleNewPoints =
                    PointsRingIndex != 0 &&
                    ringGrowth > 0 &&
                    ringGrowth < pointsPerPixel;

                // A zoom or pan always forces a rebuild. New data forces one only when it adds at
                // least a pixel's worth of samples.
                if (
                    isClippingParametersChanged ||
                    (isSourceChanged && !isFewVisibleNewPoints))
                {
                    // These values are stored only when points are rebuilt, so growth is measured
                    // from the last drawn state.
                    lastClipStartIndex = clipStartIndex;
                    lastClipInsideCount = clipInsideCount;
                    lastPointsPerPixel = pointsPerPixel;
                    lastPointsRingIndex = PointsRingIndex;

                    const int PointsPerPixelToUseAllPoints = 4;
                    // At this density or lower, every visible sample is drawn.
                    if (pointsPerPixel <= PointsPerPixelToUseAllPoints)
                    {
                        var x = startX + clipStartIndex * tickX;
                        points = visibleSource.Select(
                            y =>
                            {
                                var point = new DataPoint(x, y);
                                x += tickX;
                                return point;
                            });
                    }
                    else
                    {
                        points = Decimate(visibleSource, pointsPerPixel, indexToX);
                    }
                }
                else
                {
                    return;
                }
            }

            // Points are replaced entirely, never appended.
            Points.Clear();
            Points.AddRange(points);
        }

        /// <summary>
        ///     Returns sequence of points, that approximates the specified
        ///     source of y-coordinates.
        /// </summary>
        /// <param name="source">
        ///     Sequence of y-coordinates.
        /// </param>
        /// <param name="span">
        ///     Values of <paramref name="source" /> on this span are approximated
        ///     by two points.
        /// </param>
        /// <param name="iToX">
        ///     Function to obtain x-coordinate of point #i in the source.
        /// </param>
        /// <returns>
        ///     Sequence of points, that approximates
        ///     <paramref name="source" />.
        /// </returns>
        private static IEnumerable<DataPoint> Decimate(
            IEnumerable<double> source,
            int span,
            Func<int, double> iToX)
        {
            // A span below 2 would not reduce anything. The caller only passes spans above 4.
            if (span < 2)
            {
                throw new ArgumentException("span");
            }

            if (iToX == null)
            {
                throw new ArgumentException("iToX");
            }

            var globalI = 0;
            var localI = 0;

            var spanStartI = globalI;
            var minLocalI = 0;
            var maxLocalI = 0;

            // This is a placeholder only; the first loop pass overwrites these values.
            var y = source.ElementAtOrDefault(0);
            var minY = y;
            var maxY = y;

            foreach (var nextY in source)
            {
                y = nextY;

                // Each span starts by emitting its first sample as-is.
                if (localI == 0)
                {
                    yield return new DataPoint(iToX(globalI), y);

                    spanStartI = globalI;
                    minLocalI = 0;
                    minY = y;
                    maxLocalI = 0;
                    maxY = y;
                }
                else
                {
                    if (y < minY)
                    {
                        minLocalI = localI;
                        minY = y;
                    }
                    
                    if (y > maxY)
                    {
                        maxLocalI = localI;
                        maxY = y;
                    }
                }
                
                ++globalI;
                ++localI;

                if (localI == span)
                {
                    // Minimum and maximum are emitted in the order they occur, so the line keeps
                    // the shape of the span. Either one is skipped when it falls on the span's
                    // first or last sample, which is emitted anyway. Each span gives 2 to 4
                    // points. For example, a span of 3, 1, 5, 2 gives 3, 1, 5, 2, and a span of 3,
                    // 5, 1, 2 gives 3, 5, 1, 2. With equal indices (both 0, a flat span) only the
                    // first and last samples are emitted.
                    if (minLocalI < maxLocalI)
                    {
                        // Data point that represents minimum.
                        if (minLocalI != 0)
                        {
                            yield return new DataPoint(iToX(spanStartI + minLocalI), minY);
                        }

                        // Data point that represents maximum.
                        if (maxLocalI != localI - 1)
                        {
                            yield return new DataPoint(iToX(spanStartI + maxLocalI), maxY);
                        }
                    }
                    else if (minLocalI > maxLocalI)
                    {
                        // Data point that represents maximum.
                        if (maxLocalI != 0)
                        {
                            yield return new DataPoint(iToX(spanStartI + maxLocalI), maxY);
                        }

                        // Data point that represents minimum.
                        if (minLocalI != localI - 1)
                        {
                            yield return new DataPoint(iToX(spanStartI + minLocalI), minY);
                        }
                    }
                    
                    // Last data point.
                    yield return new DataPoint(iToX(globalI - 1), y);

                    localI = 0;
                }
            }

            // Handles a trailing partial span. With exactly one leftover sample, that sample was
            // already emitted as the span's first point.
            if (localI > 1)
            {
                // Data point that represents minimum.
                if (minLocalI < maxLocalI)
                {
                    if (minLocalI != 0)
                    {
                        yield return new DataPoint(iToX(spanStartI + minLocalI), minY);
                    }

                    if (maxLocalI != localI - 1)
                    {
                        yield return new DataPoint(iToX(spanStartI + maxLocalI), maxY);
                    }
                }
                else if (minLocalI > maxLocalI)
                {
                    if (maxLocalI != 0)
                    {
                        yield return new DataPoint(iToX(spanStartI + maxLocalI), maxY);
                    }

                    if (minLocalI != localI - 1)
                    {
                        yield return new DataPoint(iToX(spanStartI + minLocalI), minY);
                    }
                }

                yield return new DataPoint(iToX(globalI - 1), y);
            }
        }
    }
}
