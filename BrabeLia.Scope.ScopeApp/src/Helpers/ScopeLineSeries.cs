/*
 * Plots a uniformly sampled sequence of Y values as an OxyPlot line by rebuilding the base Points
 * list just before each render. Callers set PointsSource with a start X and a step, and each
 * setter raises isDataUpdated. Render calls UpdatePoints, which copies a small source whole, but
 * only after a change. A large source is clipped to the X axis range and, when more than four
 * samples fall on one pixel, reduced by Decimate to the first, min, max and last value of each
 * bucket. Cached clip values let unchanged frames skip the rebuild.
 */
namespace BrabeLia.Scope.ScopeApp.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using OxyPlot;
    using OxyPlot.Series;

    /// <summary>
    /// 描画処理の最適化したLineSeries
    /// </summary>
    internal class ScopeLineSeries : LineSeries
    {
        /// <summary>
        /// Y samples only; the X of sample i is pointsSourceStartX + i * pointsSourceTickX.
        /// </summary>
        private ICollection<double> pointsSource;
        private double pointsSourceStartX;
        private double pointsSourceTickX;

        /// <summary>
        /// Set by every source setter and by UpdateData; it is cleared when UpdatePoints runs with
        /// a source.
        /// </summary>
        private bool isDataUpdated;

        /// <summary>
        /// Clip start, visible count and decimation span of the last large-data rebuild; when all
        /// three match and no data changed, the rebuild is skipped.
        /// </summary>
        private int lastClipStartIndex;
        private int lastClipInsideCount;
        private int lastPointsPerPixel;

        /// <summary>
        /// Series.Pointsの代わりにこちらを使用
        /// ※ Pointsをデータとしてバインドした場合、ClearのタイミングとIItemsSourceのタイミングで
        ///    Renderが走り、後者で落ちてしまう
        /// </summary>
        public ICollection<double> PointsSource
        {
            get { return this.pointsSource; }
            set
            {
                this.pointsSource = value;
                this.isDataUpdated = true;
            }
        }

        /// <summary>
        /// PointsSourceに保持している最初の値のX
        /// </summary>
        public double PointsSourceStartX
        {
            get { return this.pointsSourceStartX; }
            set
            {
                this.pointsSourceStartX = value;
                this.isDataUpdated = true;
            }
        }

        /// <summary>
        /// PointsSourceに保持している値のの間隔
        /// </summary>
        public double PointsSourceTickX
        {
            get { return this.pointsSourceTickX; }
            set
            {
                this.pointsSourceTickX = value;
                this.isDataUpdated = true;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScopeLineSeries"/> class.
        /// </summary>
        public ScopeLineSeries()
        {
            // This goes through the setter, so the first render also sees isDataUpdated.
            this.PointsSourceTickX = 1;
        }

        /// <summary>
        /// DataPointSeriesから継承したデータ更新処理
        /// </summary>
        protected override void UpdateData()
        {
            base.UpdateData();
            // A base data refresh also forces the next render to rebuild Points.
            this.isDataUpdated = true;
        }

        /// <summary>
        /// Rendering間隔、プロットするデータポイントの数を考慮して
        /// 実際のプロット処理を行う
        /// </summary>
        /// <param name="rc"></param>
        /// <param name="model"></param>
        public override void Render(IRenderContext rc, PlotModel model)
        {
            // Points must be rebuilt before the base class draws them, so each frame uses the
            // current data and axis range.
            this.UpdatePoints();
            base.Render(rc, model);
        }

        /// <summary>
        /// Pointsを更新
        /// </summary>
        private void UpdatePoints()
        {
            // 軸情報が更新されていたら反映する
            this.VerifyAxes();

            // 何も入っていなければ何もしない
            var s = this.PointsSource;
            // With no source, Points is left as it is and the update flag stays set.
            if (s == null) { return; }

            // The flag is read and cleared up front, so a setter call made after this point marks
            // the next pass instead of being lost.
            var isDataUpdated = this.isDataUpdated;
            this.isDataUpdated = false;

            var sCount = s.Count;

            var startX = this.PointsSourceStartX;
            var tickX = this.PointsSourceTickX;

            IEnumerable<DataPoint> plist;

            //  素直にソースの値を登録する方法
            //  全表示可能なポイント数かつ全体に表示すべき場合は
            //  表示範囲チェック・間引き・最適化処理を行わず
            //  素直にソースの値を登録する処理を行う
            if (sCount <= 1024)
            {
                // Rendering数軽減のため落ち着くまで更新しない
                if (!isDataUpdated) { return; }

                // Up to 1,024 samples are copied whole, regardless of the axis range. The closure
                // advances x, so plist yields correct X values only on its first enumeration,
                // which AddRange performs.
                double x = startX;
                plist = s.Select(y =>
                {
                    var p = new DataPoint(x, y);
                    x += tickX;
                    return p;
                });
            }
            else
            {
                // ★ 大量データを間引いてPointsへ転送(最適化処理)
                // Minimum/Maximum分だけ範囲チェック
                // ※ClipStartIndexは範囲に含める
                var clipStartIndex = Math.Max(
                    (int)((this.XAxis.Minimum - startX) / tickX), 0);
                // Example: startX 0, step 0.5 and axis 10.2 to 20.1 give a start of (int)20.4 = 20
                // and an end of Ceiling(40.2) = 41, so 22 samples including both edges. If the
                // range lies past the end of the data, the count is zero or negative, Take yields
                // nothing and Points is emptied.
                var clipEndIndex = Math.Min(
                    (int)Math.Ceiling((this.XAxis.Maximum - startX) / tickX), sCount - 1);
                var clipInsideCount = clipEndIndex - clipStartIndex + 1;

                // ※最適化処理
                var visibleSource = s.Skip(clipStartIndex).Take(clipInsideCount);
                var clippingRect = this.GetClippingRect();
                var clipWidth = clippingRect.Width;
                // This is the number of visible samples per pixel of the clip rectangle,
                // truncated; for example, 50,000 samples over 800 px gives 62.
                var pointsPerPixel = (int)(clipInsideCount / clipWidth);

                // データ・表示範囲・間引き間隔が変わっていなければ更新しない
                if (!isDataUpdated &&
                    this.lastClipStartIndex == clipStartIndex &&
                    this.lastClipInsideCount == clipInsideCount &&
                    this.lastPointsPerPixel == pointsPerPixel)
                {
                    return;
                }

                this.lastClipStartIndex = clipStartIndex;
                this.lastClipInsideCount = clipInsideCount;
                this.lastPointsPerPixel = pointsPerPixel;

                // 最適化処理が不要な場合は、そのまま使用する
                if (pointsPerPixel <= 4)
                {
                    // At four or fewer samples per pixel, the visible slice is copied without
                    // reduction, with X starting at the clip start index.
                    double x = startX + clipStartIndex * tickX;
                    plist = visibleSource.Select(y =>
                    {
                        var p = new DataPoint(x, y);
                        x += tickX;
                        return p;
                    });
                }
                // 最適化処理を行う
                else
                {
                    // Maps an index within the visible slice back to its X on the full source.
                    System.Func<int, double> iToX = i => startX + (clipStartIndex + i) * tickX;
                    plist = Decimate(visibleSource, pointsPerPixel, iToX);
                }
            }

            // Transfer PointsSource to Points
            this.Points.Clear();
            // Points is cleared before the lazy plist is enumerated; plist reads only the source,
            // never Points.
            this.Points.AddRange(plist);
        }

        /// <summary>
        /// 間引いて描画を行う
        /// </summary>
        /// <param name="source">元のデータポイント</param>
        /// <param name="span">参照間隔</param>
        /// <param name="iToX">Index⇒X座標</param>
        /// <returns>間引いたデータポイントシーケンス</returns>
        private static IEnumerable<DataPoint> Decimate(
            IEnumerable<double> source, int span, Func<int, double> iToX)
        {
            // These checks run on the first MoveNext, inside AddRange, not at the Decimate call;
            // UpdatePoints only passes spans above 4.
            if (span < 2) { throw new ArgumentException("span"); }
            if (iToX == null) { throw new ArgumentException("iToX"); }

            // 前回ソースNo・今回ソースNo
            var newAbsoluteIndex = 0;
            // newAbsoluteIndex counts samples from the start of the source; newLocalIndex counts
            // samples within the current bucket of span samples.
            var newLocalIndex = 0;

            // This is the absolute index of the current bucket's first sample, used as the base
            // for the stored local min and max indexes.
            var oldAbsoluteIndex = newAbsoluteIndex;

            // 最小値インデックス・最大値インデックス
            var minLocalIndex = 0;
            var maxLocalIndex = 0;

            // The starting min and max are overwritten at local index 0 before any comparison.
            var firstSource = source.ElementAtOrDefault(0);
            var minValue = firstSource;
            var maxValue = firstSource;

            var y = 0.0;

            using (var dp = source.GetEnumerator())
            {
                // とりあえずnext
                while (dp.MoveNext())
                {
                    y = dp.Current;

                    // 区間内の位置が0なら区間の初回
                    if (newLocalIndex == 0)
                    {
                        // The first sample of every bucket is emitted, and min/max tracking
                        // restarts from it.
                        yield return new DataPoint(iToX(newAbsoluteIndex), y);

                        // 区間の開始位置・最小値・最大値をリセット
                        oldAbsoluteIndex = newAbsoluteIndex;
                        minLocalIndex = 0;
                        minValue = y;
                        maxLocalIndex = 0;
                        maxValue = y;
                    }
                    else
                    {
                        // 最小値・最大値の更新
                        if (y < minValue)
                        {
                            // Strict comparisons keep the earliest occurrence of a repeated
                            // extreme, so the min and max indexes can be equal only when both are
                            // 0.
                            minLocalIndex = newLocalIndex;
                            minValue = y;
                        }

                        if (y > maxValue)
                        {
                            maxLocalIndex = newLocalIndex;
                            maxValue = y;
                        }
                    }

                    // 指定区間ラップしているかチェック
                    newAbsoluteIndex++;
                    newLocalIndex++;

                    if (newLocalIndex != span)
                    {
                        continue;
                    }

                    // Min and max are emitted in sample order and skipped when they fall on local
                    // 0 or span-1, which are emitted anyway. Example with span 5 and values 3, 9,
                    // 1, 4, 6: max 9 at local 1 and min 1 at local 2 emit 9 then 1, then the last
                    // value 6, giving 3, 9, 1, 6.
                    if (minLocalIndex < maxLocalIndex)
                    {
                        if (minLocalIndex != 0)
                        {
                            // min出力
                            yield return new DataPoint(iToX(oldAbsoluteIndex + minLocalIndex), minValue);
                        }

                        // 初回・最後以外は出力しない
                        if (maxLocalIndex != newLocalIndex - 1)
                        {
                            // max出力
                            yield return new DataPoint(iToX(oldAbsoluteIndex + maxLocalIndex), maxValue);
                        }
                    }
                    else if (minLocalIndex > maxLocalIndex)
                    {
                        if (maxLocalIndex != 0)
                        {
                            // max出力
                            yield return new DataPoint(iToX(oldAbsoluteIndex + maxLocalIndex), maxValue);
                        }

                        // 初回・最後以外は出力しない
                        if (minLocalIndex != newLocalIndex - 1)
                        {
                            // min出力
                            yield return new DataPoint(iToX(oldAbsoluteIndex + minLocalIndex), minValue);
                        }
                    }

                    // 最後は必ず値を入れる
                    yield return new DataPoint(iToX(newAbsoluteIndex - 1), y);

                    // リセット後にnextへ戻る
                    newLocalIndex = 0;
                }
            }

            // ★ 繰り返し回数終了 ⇒ 残データがあれば描画する
            // 個数が少なければそのまま出力
            if (newLocalIndex <= 1)
            {
                // newLocalIndex is now the size of the unfinished bucket: 0 means the data ended
                // on a bucket boundary, and 1 means its only sample was already emitted.
                yield break;
            }

            // 最小値・最大値のチェック
            if (minLocalIndex < maxLocalIndex)
            {
                // The partial bucket follows the same min/max rule with newLocalIndex - 1 as its
                // last local index, and y still holds the final sample.
                if (minLocalIndex != 0)
                {
                    // min出力
                    yield return new DataPoint(iToX(oldAbsoluteIndex + minLocalIndex), minValue);
                }

                // 初回・最後以外は出力しない
                if (maxLocalIndex != newLocalIndex - 1)
                {
                    // max出力
                    yield return new DataPoint(iToX(oldAbsoluteIndex + maxLocalIndex), maxValue);
                }
            }
            else if (minLocalIndex > maxLocalIndex)
            {
                if (maxLocalIndex != 0)
                {
                    // max出力
                    yield return new DataPoint(iToX(oldAbsoluteIndex + maxLocalIndex), maxValue);
                }

                // 初回・最後以外は出力しない
                if (minLocalIndex != newLocalIndex - 1)
                {
                    // min出力
                    yield return new DataPoint(iToX(oldAbsoluteIndex + minLocalIndex), minValue);
                }
            }

            // 最後は必ず値を入れる
            yield return new DataPoint(iToX(newAbsoluteIndex - 1), y);
        }
    }
}
