/*
 * Holds the pure data side of the capture check: the four-outcome Verdict, plain value types for
 * colours and rectangles, an in-memory BGRA frame read in screen coordinates, a nonce-seeded
 * marker pattern, the threshold set, and the evidence record with its log formatting. Nothing here
 * calls a graphics API, so synthetic frames built with CreateSolid can drive FrameVerdict.Judge in
 * tests. Screen rectangles and frame-local pixel indices are kept apart, and each pixel read
 * converts between them through the frame's origin.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DradaVo.SelfCheck
{
    // ==================================================================================
    // 抓帧判据的**纯函数核心**：不碰任何图形 API，可用合成数据断言。
    // ==================================================================================
    // 三态结论之外还有 UNKNOWN：它不是备选项，是**必然存在**的结果——
    // 帧里有第三个窗口、被挡住、或内容不足以比对。不能把无法判断的情况强行塌缩成两态。
    // ==================================================================================
    public enum Verdict
    {
        /// <summary>帧里看到的是 X 窗口**背后**的内容 → 窗口确实被排除了。</summary>
        Excluded,

        /// <summary>帧里是一块**均匀纯色** → 这是 WDA_MONITOR（0x00000001）黑框 / 静默降级纯黑，**不是被排除**。</summary>
        BlackBox,

        /// <summary>帧里看得见窗口内容 → 保护没生效。</summary>
        Visible,

        /// <summary>判不了（帧缺失/尺寸不符/多窗口遮挡/没有参考）——必须报 UNKNOWN，绝不能当成通过。</summary>
        Unknown
    }

    // ------------------------------------------------------------------ 颜色 / 矩形 / 帧（纯值类型，无 GDI 依赖）

    public readonly struct RgbColor : IEquatable<RgbColor>
    {
        public readonly byte R, G, B;
        public RgbColor(byte r, byte g, byte b) { R = r; G = g; B = b; }

        /// <summary>最大通道差（L∞ 距离）。</summary>
        public int MaxChannelDiff(RgbColor o)
        {
            // The subtraction is done in int, so byte values cannot wrap. For example, (10,200,30)
            // against (40,180,30) gives channel diffs of 30, 20 and 0, so the result is 30.
            int dr = Math.Abs(R - o.R), dg = Math.Abs(G - o.G), db = Math.Abs(B - o.B);
            int m = dr; if (dg > m) m = dg; if (db > m) m = db;
            return m;
        }
        /// <summary>
        /// The comparison is inclusive: with tolerance 20, a channel difference of exactly 20 still
        /// counts as close.
        /// </summary>
        public bool CloseTo(RgbColor o, int tolerance) => MaxChannelDiff(o) <= tolerance;

        /// <summary>量化到 (1&lt;&lt;shift) 的桶；两个差 1 的值可能落进相邻桶，所以颜色比对**不能**只靠它。</summary>
        public int QuantKey(int shift) => ((R >> shift) << 16) | ((G >> shift) << 8) | (B >> shift);

        public bool Equals(RgbColor o) => R == o.R && G == o.G && B == o.B;
        public override bool Equals(object o) => o is RgbColor && Equals((RgbColor)o);
        /// <summary>
        /// The hash packs the three channels into 24 bits, so distinct colours never share a hash,
        /// and the value equals QuantKey(0).
        /// </summary>
        public override int GetHashCode() => (R << 16) | (G << 8) | B;
        /// <summary>
        /// The output is #RRGGBB in uppercase hex; for example, (230,25,75) prints as #E6194B.
        /// </summary>
        public override string ToString() => "#" + R.ToString("X2") + G.ToString("X2") + B.ToString("X2");
    }

    public readonly struct PixelRect
    {
        public readonly int Left, Top, Width, Height;
        public PixelRect(int left, int top, int width, int height) { Left = left; Top = top; Width = width; Height = height; }
        /// <summary>
        /// Right and Bottom point one past the last pixel, so Left + Width is exclusive.
        /// </summary>
        public int Right { get { return Left + Width; } }
        public int Bottom { get { return Top + Height; } }
        public bool IsEmpty { get { return Width <= 0 || Height <= 0; } }
        /// <summary>
        /// The rectangle shrinks by d on every side. When d reaches half the width or height, the
        /// size becomes non-positive and IsEmpty turns true.
        /// </summary>
        public PixelRect Deflate(int d) { return new PixelRect(Left + d, Top + d, Width - 2 * d, Height - 2 * d); }
        public override string ToString() { return "(" + Left + "," + Top + ") " + Width + "x" + Height; }
    }

    /// <summary>
    /// 索引到**左上角为源 (0,0)** 的 BGRA 缓冲。与 PixelRect（屏幕坐标）分开是刻意的：
    /// 两套坐标一旦变量名对不上，差的正好是 DPI 缩放那一块。
    /// </summary>
    public sealed class FrameBuffer
    {
        public readonly int Width, Height, Stride;
        public readonly int OriginX, OriginY;   // 该帧左上角在虚拟桌面上的屏幕像素坐标（多显示器下不为 0）
        public readonly byte[] Bgra;            // GDI DIB 顺序：B G R A；Stride 可能含行尾对齐补丁
        public readonly string Source;          // "screen" / "PrintWindow" / "BitBlt"——记进日志，哪条路径拿到的帧必须看得出来

        public FrameBuffer(int width, int height, int stride, byte[] bgra, int originX, int originY, string source)
        {
            // These checks guarantee that every in-bounds read stays inside the array. The length
            // test multiplies in long so that a large stride × height cannot overflow int.
            if (bgra == null) throw new ArgumentNullException("bgra");
            if (width <= 0 || height <= 0) throw new ArgumentException("帧尺寸非法: " + width + "x" + height);
            if (stride < width * 4) throw new ArgumentException("stride 比一行像素还窄: " + stride);
            if (bgra.Length < (long)stride * height) throw new ArgumentException("像素缓冲太小: " + bgra.Length + " < " + ((long)stride * height));
            Width = width; Height = height; Stride = stride;
            Bgra = bgra;
            OriginX = originX; OriginY = originY;
            Source = source ?? "(未命名)";
        }

        /// <summary>按**屏幕**坐标取色；落在帧外返回 false（调用方据此扣掉可用样本数）。</summary>
        public bool TryGetScreenPixel(int screenX, int screenY, out RgbColor color)
        {
            // For a frame with origin (1920,0), screen point (1925,10) maps to local (5,10).
            // Screen x 1919 lies left of the frame, so the read returns false.
            int lx = screenX - OriginX, ly = screenY - OriginY;
            if (lx < 0 || ly < 0 || lx >= Width || ly >= Height) { color = default(RgbColor); return false; }
            // The index steps by Stride rather than Width·4, so row padding is skipped. Bytes are
            // stored B, G, R, which puts red at offset +2.
            int i = ly * Stride + lx * 4;
            color = new RgbColor(Bgra[i + 2], Bgra[i + 1], Bgra[i + 0]);
            return true;
        }

        /// <summary>纯色帧——供合成装置/断言使用。不碰任何图形 API，仅靠 CPU 算好字节。</summary>
        public static FrameBuffer CreateSolid(int width, int height, RgbColor color, int originX, int originY, string source)
        {
            // The stride is tight with no padding, and alpha is written as fully opaque.
            int stride = width * 4;
            byte[] b = new byte[stride * height];
            for (int i = 0; i < b.Length; i += 4) { b[i] = color.B; b[i + 1] = color.G; b[i + 2] = color.R; b[i + 3] = 255; }
            return new FrameBuffer(width, height, stride, b, originX, originY, source);
        }

        /// <summary>
        /// Gives the frame's coverage in screen coordinates, the same system PixelRect regions use.
        /// </summary>
        public PixelRect ScreenBounds { get { return new PixelRect(OriginX, OriginY, Width, Height); } }
        public override string ToString() { return Source + " " + Width + "x" + Height + " @屏幕(" + OriginX + "," + OriginY + ")"; }
    }

    /// <summary>
    /// 按 nonce 生成的标记图案。不写死颜色：再好的颜色都可能长得像某个窗口背景。
    /// </summary>
    public sealed class MarkerPattern
    {
        // 12 色调色板。
        public static readonly RgbColor[] Palette = new RgbColor[]
        {
            new RgbColor(0xE6, 0x19, 0x4B), // 赤
            new RgbColor(0x3C, 0xB4, 0x4B), // 翠
            new RgbColor(0xFF, 0xE1, 0x19), // 黄
            new RgbColor(0x43, 0x63, 0xD8), // 蓝
            new RgbColor(0xF5, 0x82, 0x31), // 橙
            new RgbColor(0x91, 0x1E, 0xB4), // 紫
            new RgbColor(0x42, 0xD4, 0xF4), // 青
            new RgbColor(0xBF, 0xEF, 0x45), // 黄绿
            new RgbColor(0xFA, 0xBE, 0xD4), // 粉
            new RgbColor(0x46, 0x99, 0x90), // 墨绿
            new RgbColor(0x9A, 0x63, 0x24), // 褐
            new RgbColor(0x80, 0x80, 0x00)  // 橄榄
        };

        public readonly int Rows, Cols;
        public readonly int Nonce;
        private readonly RgbColor[] _cells;

        private MarkerPattern(int rows, int cols, int nonce, RgbColor[] cells)
        {
            Rows = rows; Cols = cols; Nonce = nonce; _cells = cells;
        }

        /// <summary>指定 nonce 的**确定性**构造器——同一 nonce 总得到同一图案。</summary>
        public static MarkerPattern Create(int rows, int cols, int nonce)
        {
            if (rows < 1 || cols < 1) throw new ArgumentException("网格至少 1x1");
            var c = new RgbColor[rows * cols];
            for (int i = 0; i < c.Length; i++)
            {
                // Cells take consecutive palette entries in row-major order, offset by nonce.
                // Nonce 3 starts the first cell at entry 3, and nonce 15 gives the same pattern.
                // C# % keeps the dividend's sign, so the adjustment maps nonce −1 to entry 11
                // instead of a negative index.
                int idx = (i + nonce) % Palette.Length; if (idx < 0) idx += Palette.Length;
                c[i] = Palette[idx];
            }
            return new MarkerPattern(rows, cols, nonce, c);
        }

        /// <summary>
        /// Cells are stored row-major, so a cell's index is row·Cols + col.
        /// </summary>
        public RgbColor ColorAt(int row, int col) { return _cells[row * Cols + col]; }

        /// <summary>与指定颜色的**最小**通道差——调用方若发现图案里有颜色离它 &lt; 2×容差，就该换一轮重画。</summary>
        public int MinChannelDistanceTo(RgbColor c)
        {
            // Create guarantees at least one cell, so a real distance always replaces the
            // int.MaxValue start.
            int m = int.MaxValue;
            for (int i = 0; i < _cells.Length; i++)
            {
                int d = _cells[i].MaxChannelDiff(c);
                if (d < m) m = d;
            }
            return m;
        }

        public string Describe()
        {
            // Each colour is listed once, in first-seen order. Colours come from the 12-entry
            // palette, so a list with Contains stays small.
            var seen = new List<string>();
            for (int i = 0; i < _cells.Length; i++)
            {
                string s = _cells[i].ToString();
                if (!seen.Contains(s)) seen.Add(s);
            }
            var sb = new StringBuilder();
            sb.Append("图案 ").Append(Rows).Append('x').Append(Cols).Append("  nonce=").Append(Nonce).Append("  用色: ");
            sb.Append(string.Join(" ", seen));
            return sb.ToString();
        }
    }

    /// <summary>判据的全部阈值。</summary>
    public sealed class JudgeOptions
    {
        /// <summary>
        /// 调用方声明背景参考色是不可能被别的东西产生的哨兵色时设为 true：
        /// 均匀纯色帧与这样的纯色背景一致时判 EXCLUDED；否则这种情况判 UNKNOWN。
        /// </summary>
        public bool UniformBackgroundIsTrustworthy;

        /// <summary>
        /// MemberwiseClone makes a shallow copy, but every field is a bool, int or double, so the
        /// clone shares nothing with the original.
        /// </summary>
        public JudgeOptions Clone() { return (JudgeOptions)MemberwiseClone(); }
        /// <summary>逐通道容差。</summary>
        public int ColorTolerance = 20;

        /// <summary>
        /// A shift of 4 gives buckets of 16 values per channel; for example, red values 0–15 share
        /// one bucket.
        /// </summary>
        public int QuantizeShift = 4;            // 桶 16
        public double SignatureVisibleThreshold = 0.25;  // 标记色命中到这条线 → VISIBLE
        public double BackgroundMatchThreshold = 0.80;   // 与背景参考一致到这条线 → EXCLUDED
        public double UniformDominantThreshold = 0.98;   // 主色占比到这条线 **且** 颜色种类很少 → 视为纯色块
        public int UniformMaxDistinctColors = 4;         // 颜色种类不超过这个数才算「同一种颜色」
        public int SamplesPerCellAxis = 4;       // 每格 4×4=16 点取色
        public double CellInsetRatio = 0.25;     // 取色点向格心收缩：格边若恰好落在矩形边上，缩放舍入会把采样点拽出帧外
        public double MinUsableSampleRatio = 0.60;   // 可用样本占比**低于**此值 → UNKNOWN（采样点多半跑到帧外了，再算就是误判）
        public double MinBackgroundCoverageRatio = 0.60;  // 背景参考覆盖不到这么多可用样本 → UNKNOWN（参考帧的范围和本帧对不上）
        public int PatternlessGridSize = 8;      // 无图案模式（静默降级）用的等分网格 8×8
    }

    /// <summary>
    /// 一次判定的全部证据。**每个字段都进诊断输出**——判据是黑箱时，日志里必须看得出结论从哪来。
    /// </summary>
    public sealed class FrameAnalysis
    {
        public string Label;                 // 调用方自带的场景名（如 "protected" / "unprotected"）
        public Verdict Verdict;
        public string Reason;                // 为什么下这个结论——人话，带阈值与实测数
        public PixelRect Region;             // 取样区（标记图案在屏幕上的矩形）
        public string FrameInfo;             // 帧来自哪条抓取路径、尺寸、原点
        public int SamplesTotal;
        public int SamplesUsable;            // 取色点真落在帧内、读到了有效像素的个数
        public bool HasPattern;
        public int SignatureHits;            // 与标记色（容差内）一致的可用样本数
        public double SignatureMatchRatio;
        public bool HasBackground;
        public int BackgroundUsable;         // 背景覆盖到的可用样本（遮挡会让它变小）
        public int BackgroundHits;           // 其中与背景参考一致的数量
        public double BackgroundMatchRatio;
        public bool BackgroundIsUniform;     // **背景参考本身**是不是纯色
        public RgbColor BackgroundDominantColor;
        public double BackgroundDominantRatio;
        public int BackgroundDistinctColors;
        public RgbColor DominantColor;       // 整块的主色
        public double DominantRatio;         // 主色占可用样本的比例
        public int DistinctColors;           // 出现过的颜色种类数
        public bool IsUniform;

        /// <summary>
        /// Name gives a padded tag with a description for log blocks, while ShortName gives only
        /// the bare tag.
        /// </summary>
        public static string Name(Verdict v)
        {
            switch (v)
            {
                case Verdict.Excluded: return "EXCLUDED  已排除（帧里是窗口背后的东西）";
                case Verdict.BlackBox: return "BLACKBOX  纯色块（黑框/静默降级）";
                case Verdict.Visible: return "VISIBLE   看得见（保护没生效）";
                default: return "UNKNOWN   判不了（不得当成通过）";
            }
        }
        public static string ShortName(Verdict v)
        {
            switch (v) { case Verdict.Excluded: return "EXCLUDED"; case Verdict.BlackBox: return "BLACKBOX"; case Verdict.Visible: return "VISIBLE"; default: return "UNKNOWN"; }
        }

        /// <summary>
        /// 一段**完整**的证据块。
        /// </summary>
        public string ToLogBlock()
        {
            var sb = new StringBuilder();
            sb.AppendLine("      判据    : " + Name(Verdict));
            sb.AppendLine("      理由    : " + Reason);
            sb.AppendLine("      帧      : " + FrameInfo);
            sb.AppendLine("      取样区  : " + Region.ToString());
            // The percentage is printed only when SamplesTotal is positive, which avoids a NaN
            // from dividing by zero.
            sb.AppendLine("      采样点  : 可用 " + SamplesUsable + " / 共 " + SamplesTotal + (SamplesTotal > 0 ? "  (" + Pct(SamplesUsable / (double)SamplesTotal) + ")" : ""));
            sb.AppendLine("      标记命中: " + (HasPattern ? SignatureHits + " 点 = " + Pct(SignatureMatchRatio) + "（够阈值就判 VISIBLE）" : "无图案模式，未比对"));
            sb.AppendLine("      主色    : " + DominantColor.ToString() + " 占 " + Pct(DominantRatio) + "  颜色种类 " + DistinctColors + "  →  " + (IsUniform ? "均匀纯色" : "不均匀"));
            // The two background lines appear only when a reference frame was supplied; otherwise
            // a single line states that none was given.
            if (HasBackground)
            {
                sb.AppendLine("      背景比对: 命中 " + BackgroundHits + " / 可比 " + BackgroundUsable + " = " + Pct(BackgroundMatchRatio));
                sb.AppendLine("      背景自身: 主色 " + BackgroundDominantColor.ToString() + " 占 " + Pct(BackgroundDominantRatio) + "  颜色种类 " + BackgroundDistinctColors + "  →  " + (BackgroundIsUniform ? "⚠️ 背景本身是纯色" : "背景有花纹（好）"));
            }
            else
            {
                sb.AppendLine("      背景比对: 无背景参考 —— 按硬规矩，这种情况永不判 EXCLUDED");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Formats with one decimal place; for example, 0.2537 becomes 25.4%.
        /// </summary>
        private static string Pct(double d) { return (d * 100.0).ToString("F1") + "%"; }
    }
}
