/*
 * Decides what a captured frame shows inside a window's screen rectangle: the marker pattern, a
 * uniform colour block, the scene behind the window, or none of these. Judge lays a grid over the
 * rectangle and takes an n×n set of samples inset from each cell's edges. In one pass it counts
 * marker hits, agreement with an optional background frame, and colour buckets for both frames. It
 * then fills a FrameAnalysis and applies the checks in a fixed order, returning at the first one
 * that fires. Problems inside the checks, including exceptions, come back as Unknown with a Reason
 * instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace DradaVo.SelfCheck
{
    public static class FrameVerdict
    {
        /// <summary>
        /// 判据本体。
        ///
        /// 顺序：帧/矩形/可用样本有效性 → 标记命中 ≥ 阈值 → VISIBLE ｜
        /// 均匀纯色 → BLACKBOX（若它与纯色背景参考一致：调用方声明哨兵色可信时判 EXCLUDED，否则 UNKNOWN）｜
        /// 与背景参考一致 → EXCLUDED ｜ 其余 → UNKNOWN。
        /// </summary>
        public static FrameAnalysis Judge(FrameBuffer frame, PixelRect patternRect, MarkerPattern pattern,
                                          FrameBuffer background, JudgeOptions opts, string label)
        {
            // When options are null, the defaults declared in JudgeOptions apply.
            if (opts == null) opts = new JudgeOptions();
            var a = new FrameAnalysis();
            a.Label = label ?? "";
            a.Region = patternRect;
            a.HasPattern = pattern != null;
            a.HasBackground = background != null;
            // FrameInfo is set before any check, so the evidence block names the capture source
            // even when Judge returns early.
            a.FrameInfo = frame == null ? "(无 —— 抓帧失败)" : frame.ToString();

            try
            {
                if (frame == null) { a.Verdict = Verdict.Unknown; a.Reason = "抓帧失败，没有帧可判。**不得当成通过。**"; return a; }
                if (patternRect.IsEmpty) { a.Verdict = Verdict.Unknown; a.Reason = "待检矩形是空的（宽或高 <= 0）——窗口尺寸/坐标算错了。"; return a; }

                // With a pattern, the grid follows the pattern's cells so each sample can be
                // compared with its own cell's colour. Without one, a square PatternlessGridSize
                // grid serves only the colour statistics and the background comparison.
                int rows = pattern != null ? pattern.Rows : opts.PatternlessGridSize;
                int cols = pattern != null ? pattern.Cols : opts.PatternlessGridSize;
                // At least one sample per axis is taken, so a SamplesPerCellAxis of zero or less
                // still samples each cell's centre.
                int n = Math.Max(1, opts.SamplesPerCellAxis);
                double inset = opts.CellInsetRatio;
                // The clamp to 0..0.45 keeps the sampling box at least a tenth of the cell and
                // never lets 1 − 2·inset go negative.
                if (inset < 0) inset = 0;
                if (inset > 0.45) inset = 0.45;

                // 主色统计用量化键分桶；代表色另存一份。
                var bucket = new Dictionary<int, int>();
                var bucketRep = new Dictionary<int, RgbColor>();
                var bgBucket = new Dictionary<int, int>();
                var bgBucketRep = new Dictionary<int, RgbColor>();
                int total = 0, usable = 0, sigHits = 0, bgUsable = 0, bgHits = 0;

                // Cell sizes stay fractional so rounding does not accumulate across the grid. For
                // example, a rectangle 100 pixels wide with 8 columns gives a cellW of 12.5.
                double cellW = patternRect.Width / (double)cols;
                double cellH = patternRect.Height / (double)rows;

                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        // With the defaults, cellW is 12.5 and inset is 0.25, so column 0's box
                        // starts at Left+3.125 and is 6.25 wide. Four samples sit at (i+0.5)/4 of
                        // that width, which rounds to Left+4, 5, 7 and 9.
                        double x0 = patternRect.Left + c * cellW + cellW * inset;
                        double y0 = patternRect.Top + r * cellH + cellH * inset;
                        double w = cellW * (1.0 - 2 * inset);
                        double h = cellH * (1.0 - 2 * inset);
                        // The default colour is a placeholder only. It is never compared, because
                        // the signature test below also requires a pattern.
                        RgbColor expected = pattern != null ? pattern.ColorAt(r, c) : default(RgbColor);

                        for (int j = 0; j < n; j++)
                        {
                            for (int i = 0; i < n; i++)
                            {
                                int sx = (int)Math.Round(x0 + w * (i + 0.5) / n);
                                int sy = (int)Math.Round(y0 + h * (j + 0.5) / n);
                                // total counts every sample point, including those outside the
                                // frame, so the usable ratio later can expose a misplaced
                                // rectangle.
                                total++;
                                RgbColor col;
                                if (!frame.TryGetScreenPixel(sx, sy, out col)) continue;   // 帧外：不当成黑，当成**不可用**
                                usable++;

                                int key = col.QuantKey(opts.QuantizeShift);
                                int cnt; bucket.TryGetValue(key, out cnt); bucket[key] = cnt + 1;
                                // The first colour seen in each bucket is kept as that bucket's
                                // representative. DominantColor is therefore a real sampled pixel,
                                // not a bucket centre.
                                if (!bucketRep.ContainsKey(key)) bucketRep[key] = col;

                                // Marker hits use the tolerance test rather than bucket keys,
                                // because two near-identical colours can fall on either side of a
                                // bucket boundary.
                                if (pattern != null && col.CloseTo(expected, opts.ColorTolerance)) sigHits++;

                                RgbColor bgc;
                                // Background figures count only points the reference frame also
                                // covers, so bgUsable can be smaller than usable.
                                if (background != null && background.TryGetScreenPixel(sx, sy, out bgc))
                                {
                                    bgUsable++;
                                    int bk = bgc.QuantKey(opts.QuantizeShift);
                                    int bcnt; bgBucket.TryGetValue(bk, out bcnt); bgBucket[bk] = bcnt + 1;
                                    if (!bgBucketRep.ContainsKey(bk)) bgBucketRep[bk] = bgc;
                                    if (col.CloseTo(bgc, opts.ColorTolerance)) bgHits++;
                                }
                            }
                        }
                    }
                }

                a.SamplesTotal = total;
                a.SamplesUsable = usable;
                a.SignatureHits = sigHits;
                // Ratios are taken over usable samples, not total samples. With no usable samples,
                // every ratio is 0.
                a.SignatureMatchRatio = usable > 0 ? sigHits / (double)usable : 0;
                a.BackgroundUsable = bgUsable;
                a.BackgroundHits = bgHits;
                a.BackgroundMatchRatio = bgUsable > 0 ? bgHits / (double)bgUsable : 0;

                int domKey = 0, domCount = 0;
                // A tie keeps whichever bucket the dictionary enumerates first. With no buckets,
                // domKey stays 0 and DominantColor falls back to the default colour.
                foreach (var kv in bucket) { if (kv.Value > domCount) { domCount = kv.Value; domKey = kv.Key; } }
                a.DistinctColors = bucket.Count;
                a.DominantRatio = usable > 0 ? domCount / (double)usable : 0;
                a.DominantColor = bucketRep.ContainsKey(domKey) ? bucketRep[domKey] : default(RgbColor);
                // 均匀≠被排除：单凭这一条只能判 BLACKBOX，判 EXCLUDED 仍要背景比对。
                a.IsUniform = usable > 0 && a.DominantRatio >= opts.UniformDominantThreshold && a.DistinctColors <= opts.UniformMaxDistinctColors;

                // The background's own statistics are filled only when a reference frame was
                // given; otherwise those fields keep their defaults.
                if (background != null)
                {
                    int bdomKey = 0, bdomCount = 0;
                    foreach (var kv in bgBucket) { if (kv.Value > bdomCount) { bdomCount = kv.Value; bdomKey = kv.Key; } }
                    a.BackgroundDistinctColors = bgBucket.Count;
                    a.BackgroundDominantRatio = bgUsable > 0 ? bdomCount / (double)bgUsable : 0;
                    a.BackgroundDominantColor = bgBucketRep.ContainsKey(bdomKey) ? bgBucketRep[bdomKey] : default(RgbColor);
                    a.BackgroundIsUniform = bgUsable > 0 && a.BackgroundDominantRatio >= opts.UniformDominantThreshold && a.BackgroundDistinctColors <= opts.UniformMaxDistinctColors;
                }

                // ---- 可用性门槛：一个根本没采到帧的结论比「判不了」更糟，它会是个静默的假 PASS ----
                if (total == 0 || (usable / (double)total) < opts.MinUsableSampleRatio)
                {
                    // In patternless mode with the defaults, 64 cells × 16 samples gives 1024
                    // sample points. 614 or fewer usable points is below 60% and yields Unknown. A
                    // total of 0 occurs when PatternlessGridSize is 0, and it also yields Unknown.
                    a.Verdict = Verdict.Unknown;
                    a.Reason = "可用采样点只有 " + usable + "/" + total + "，低于 " + (opts.MinUsableSampleRatio * 100).ToString("F0")
                             + "% —— 待检矩形多半跑到帧外了（多显示器坐标？DPI 缩放？）。";
                    return a;
                }

                // ---- 标记围住的窗口区里有本轮标记色 → 保护没生效 ----
                if (pattern != null && a.SignatureMatchRatio >= opts.SignatureVisibleThreshold)
                {
                    // This test runs before the uniformity test, so enough marker hits always win.
                    // For example, 300 hits out of 1000 usable samples is 30%, which meets the 25%
                    // threshold and gives Visible.
                    a.Verdict = Verdict.Visible;
                    a.Reason = "有 " + (a.SignatureMatchRatio * 100).ToString("F1") + "% 的采样点命中本轮标记色（阈值 " + (opts.SignatureVisibleThreshold * 100).ToString("F0")
                             + "%）—— 窗口内容在帧里，**保护没生效**。";
                    return a;
                }

                // ---- 整块均匀纯色 → 黑框/静默降级；除非它就是同样纯色的背景 ----
                if (a.IsUniform)
                {
                    // This reuses the coverage and match thresholds of the general background
                    // check below. A uniform block that equals a uniform reference can mean either
                    // outcome, so only the caller's trust flag turns it into Excluded.
                    bool matchesBackground = background != null
                                             && bgUsable >= usable * opts.MinBackgroundCoverageRatio
                                             && a.BackgroundMatchRatio >= opts.BackgroundMatchThreshold;
                    if (matchesBackground)
                    {
                        if (opts.UniformBackgroundIsTrustworthy)
                        {
                            a.Verdict = Verdict.Excluded;
                            a.Reason = "整块 = 背景参考色 " + a.DominantColor.ToString() + "（调用方声明该参考色是不可能被别的东西产生的哨兵色）—— 判为已排除。";
                        }
                        else
                        {
                            a.Verdict = Verdict.Unknown;
                            a.Reason = "整块是纯色 " + a.DominantColor.ToString() + "，而背景参考本身也是同样的纯色 —— 「窗口被排除后看到纯色背景」和「窗口被涂成纯色」在像素上无法区分。换个有花纹的背景板再测。";
                        }
                        return a;
                    }
                    // Reached when the block is uniform but there is no background reference, or
                    // the reference does not cover or match it.
                    a.Verdict = Verdict.BlackBox;
                    a.Reason = "整块是均匀纯色 " + a.DominantColor.ToString() + "（主色占 " + (a.DominantRatio * 100).ToString("F1") + "%，颜色种类 " + a.DistinctColors
                             + "），既不是标记图案也不是背景 —— 这是 WDA_MONITOR 式的涂黑/静默降级。**二态判据会把这一态误判成隐身成功。**";
                    return a;
                }

                // ---- 不是标记、没有背景比对 → UNKNOWN。绝不猜 EXCLUDED ----
                if (background == null)
                {
                    // Without a reference there is nothing that can distinguish an excluded window
                    // from one covered by something else.
                    a.Verdict = Verdict.Unknown;
                    a.Reason = "没有标记色，但也【没有背景参考】。「不是标记」推不出「被排除」——也可能是别的窗口盖住了。按设计，无参考一律 UNKNOWN，不判 EXCLUDED。";
                    return a;
                }

                // For example, with 1000 usable samples, a reference covering fewer than 600 of
                // them yields Unknown before any match ratio is trusted.
                if (bgUsable < usable * opts.MinBackgroundCoverageRatio)
                {
                    a.Verdict = Verdict.Unknown;
                    a.Reason = "背景参考只覆盖了 " + bgUsable + "/" + usable + " 个采样点，不够比对（参考帧的范围和本帧对不上）。";
                    return a;
                }
                if (a.BackgroundMatchRatio >= opts.BackgroundMatchThreshold)
                {
                    // Reached only after the marker and uniform checks have failed, so a high
                    // background match here means the window's content is absent from the frame.
                    a.Verdict = Verdict.Excluded;
                    a.Reason = "有 " + (a.BackgroundMatchRatio * 100).ToString("F1") + "% 的采样点与背景参考一致（阈值 " + (opts.BackgroundMatchThreshold * 100).ToString("F0")
                             + "%），且没有标记色 —— 帧里那块就是窗口【背后】的东西，窗口确实被排除了。";
                    return a;
                }

                // ---- 什么都不是 ----
                a.Verdict = Verdict.Unknown;
                // Reached when the region is not uniform and stays below both the marker threshold
                // and the background threshold.
                a.Reason = "这块既不是标记图案（命中 " + (a.SignatureMatchRatio * 100).ToString("F1") + "%），也不是背景参考（一致 " + (a.BackgroundMatchRatio * 100).ToString("F1")
                         + "%），也不是纯色 —— 多半有【第三个窗口】盖在上面（通知气泡？输入法？另一个置顶窗？）。把挡住的东西挪开重测。";
                return a;
            }
            catch (Exception ex)
            {
                // Any exception becomes Unknown, with its type and message in Reason. A fault in
                // the checks therefore shows up as undecided rather than as a result.
                a.Verdict = Verdict.Unknown;
                a.Reason = "判据内部异常（这是 bug，请把这行贴回来）：" + ex.GetType().Name + ": " + ex.Message;
                return a;
            }
        }
    }
}
