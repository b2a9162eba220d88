/*
 * Recompresses images to JPEG and stacks several of them into one vertical JPEG, using
 * System.Drawing to decode, scale and encode. TryReadSize and TryRecompress both decode the bytes
 * through AsStream and Bitmap. TryRecompress gets its target size from
 * ImageScaling.TargetForRecompress and encodes through JpegCodec. TryComposeVertically runs up to
 * FrameCap inputs through TryRecompress, decodes the results again, draws them top to bottom at
 * one width and encodes the canvas. No method throws on bad input or on GDI+ errors: each returns
 * false with an error string and logs it through CaptureLog.Shot, and several failure paths still
 * leave fallback bytes in result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using DradaVo.Core.Contracts;

namespace DradaVo.Platform.Capture;

/// <summary>
/// IImageRecompressor 的 System.Drawing 实现。Core 不碰图 → 请求前 / 建包前的再压缩归这里。
///
/// 为什么归 Capture：两步的依据都绑在 GDI+ 的行为上 ——
///   ① 再压成什么样，要先知道 Image.Width / Height；
///   ② 这段字节 GDI+ 解不解得开、解出来是不是 0×0。
///
/// 输出恒为 JPEG。
/// </summary>
public sealed class ImageRecompressor : IImageRecompressor
{
    // 竖拼最多用的帧数。
    private const int FrameCap = 4;

    // ====== 读尺寸 ======

    public bool TryReadSize(ReadOnlyMemory<byte> image,
                            out int width, out int height, out string error)
    {
        // The outputs start at zero, so every false return reports 0×0 along with the error.
        width = height = 0;
        if (image.IsEmpty)
        {
            error = "读尺寸失败：输入是 0 字节。";
            CaptureLog.Shot(error);
            return false;
        }

        try
        {
            using var ms = AsStream(image);
            using var src = new Bitmap(ms);
            var w = src.Width;
            var h = src.Height;

            // "字节非空却读不出合法尺寸"不能当成 (0,0) 往外递 ——
            // 调用方会拿它算长宽比、做分母。
            if (w <= 0 || h <= 0)
            {
                error = $"读尺寸失败：解出来的尺寸不合法（{w}×{h}），{image.Length} 字节。";
                CaptureLog.Shot(error);
                return false;
            }

            width  = w;
            height = h;
            error  = null;
            return true;
        }
        catch (Exception ex)
        {
            // 凡是"字节在、位图解不出来"的分支都在这（坏图、非图、格式库没见过的 header）。
            // 这一行必须落盘。
            error = $"读尺寸失败：这 {image.Length} 字节 GDI+ 解不开" +
                    $"（{ex.GetType().Name}：{ex.Message}）。";
            CaptureLog.Shot(error);
            return false;
        }
    }

    // ====== 再压缩 ======

    public bool TryRecompress(ReadOnlyMemory<byte> image, int maxSide, double quality,
                              out ReadOnlyMemory<byte> result, out string error)
    {
        // The result stays empty only on the zero-byte path; the other failure paths put the
        // original bytes here.
        result = ReadOnlyMemory<byte>.Empty;

        if (image.IsEmpty)
        {
            error = "recompress 失败：输入是 0 字节。";
            CaptureLog.Shot(error);
            return false;
        }
        if (maxSide <= 0)
        {
            // maxSide 是唯一的控制量；0 / 负数不往下走，和解码失败一样落到"原样放行"。
            result = image;
            error  = $"recompress 失败：maxSide={maxSide} 不合法（要 > 0），已把原图原样放进 result。";
            CaptureLog.Shot(error);
            return false;
        }

        try
        {
            using var ms  = AsStream(image);
            using var src = new Bitmap(ms);
            // Example: a 4000×3000 source with maxSide 1600 gives a scale of 0.4 and a 1600×1200
            // target. An 800×600 source with the same limit stays 800×600, because the scale is
            // capped at 1.
            var (w, h) = ImageScaling.TargetForRecompress(src.Width, src.Height, maxSide);

            // Equal sizes also cover sources that are 1 pixel wide or tall, which
            // TargetForRecompress returns unchanged.
            if (w == src.Width && h == src.Height)
            {
                // 不缩只 re-encode 一遍接着用。刻意不做"够小就原样返回"的捷径 ——
                // re-encode 的价值不只是省体积，还包括丢掉 EXIF / ICC 这些元数据。
                result = JpegCodec.Encode(src, quality);
            }
            else
            {
                // The caller of Scale owns the scaled copy, which is disposed here once encoding
                // is done.
                using var scaled = JpegCodec.Scale(src, w, h);
                result = JpegCodec.Encode(scaled, quality);
            }

            CaptureLog.Shot($"recompress：{image.Length} 字节 → {result.Length} 字节" +
                            $"（长边 ≤ {maxSide}，质量 {quality}）");
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            // 解不开 / GDI+ 抛了：原样放行，不 throw。
            result = image;
            error = $"recompress 失败，已把原图原样放进 result（{image.Length} 字节）：" +
                    $"{ex.GetType().Name}：{ex.Message}";
            CaptureLog.Shot(error);
            return false;
        }
    }

    // ====== 竖拼 ======

    public bool TryComposeVertically(IReadOnlyList<ReadOnlyMemory<byte>> images,
                                     int maxWidth, int maxTotalHeight, double quality,
                                     out ReadOnlyMemory<byte> result, out string error)
    {
        result = ReadOnlyMemory<byte>.Empty;

        if (images is null || images.Count == 0)
        {
            error = "竖拼失败：一张图都没传。";
            CaptureLog.Shot(error);
            return false;
        }
        if (maxWidth <= 0 || maxTotalHeight <= 0)
        {
            error = $"竖拼失败：maxWidth={maxWidth} / maxTotalHeight={maxTotalHeight} 不合法（都要 > 0）。";
            CaptureLog.Shot(error);
            return false;
        }

        // ---- 帧数上限：最多用前 FrameCap 张，多出来的截掉并记一笔 ----
        var effective = Math.Min(images.Count, FrameCap);
        // A null value means nothing was truncated. It is later concatenated into degradeNote,
        // where null adds nothing.
        string why = null;
        if (effective < images.Count)
        {
            why = $"收到 {images.Count} 张，按上限只用了前 {FrameCap} 张。";
            CaptureLog.Shot($"竖拼：{why}");
        }

        // ---- 逐张预压 ----
        var jpegs = new List<ReadOnlyMemory<byte>>(effective);
        for (int i = 0; i < effective; i++)
        {
            // Each frame is pre-compressed so that its long side is at most maxWidth, at a fixed
            // quality of 0.7, which JpegCodec turns into 70. On failure jpeg still holds the
            // original bytes unless the input was empty, so those bytes are kept and may fail
            // again at decode below.
            if (!TryRecompress(images[i], maxWidth, 0.7, out var jpeg, out var inner))
            {
                CaptureLog.Shot($"竖拼：第 {i+1} 张预压没成，继续用兜底字节。{inner}");
            }
            if (!jpeg.IsEmpty) jpegs.Add(jpeg);
        }
        // This branch is reached only when every input used was zero bytes, because the other
        // failures hand back the original bytes.
        if (jpegs.Count == 0)
        {
            error = $"竖拼失败：{effective} 张一张都没能预压出可用字节。{(why is null ? "" : why)}";
            CaptureLog.Shot(error);
            return false;
        }
        // Exactly one usable frame. A single input counts as success even if its pre-compression
        // fell back to the original bytes. Several inputs with only one usable frame is a
        // downgrade and returns false.
        if (jpegs.Count < 2)
        {
            result = jpegs[0];
            if (images.Count == 1)
            {
                error = null;
                CaptureLog.Shot($"竖拼：只有一张，无需竖拼，直接返回它（{result.Length} 字节）。");
                return true;
            }
            error = $"竖拼降级：传进来 {images.Count} 张，但只有 1 张能用，result 里是那一张（" +
                    $"{result.Length} 字节）。{(why is null ? "" : why)}";
            CaptureLog.Shot(error);
            return false;
        }

        // ---- 解开 ----
        var bmps  = new List<Bitmap>(jpegs.Count);
        var holds = new List<MemoryStream>(jpegs.Count);   // Bitmap(Stream) 的 lazy 解码要求流一直活着
        try
        {
            var skipped = new List<string>();
            foreach (var jpeg in jpegs)
            {
                try
                {
                    // The stream is added to holds before the Bitmap is built, so finally disposes
                    // it even when decoding throws.
                    var ms = AsStream(jpeg);
                    holds.Add(ms);
                    bmps.Add(new Bitmap(ms));
                }
                catch (Exception ex)
                {
                    // 解不开的跳过，原因记进 error 并落盘，否则拼图漏了哪几张查不出来。
                    skipped.Add($"{ex.GetType().Name}：{ex.Message}");
                    CaptureLog.Shot($"竖拼：有一张解不出来，已跳过：{ex.Message}");
                }
            }
            // 退回第一张 jpeg 是托底：它是 TryRecompress 刚 Encode 出来的。下面每一条退回都是同一个托底。
            var degradeNote = why + (skipped.Count > 0
                ? $"{skipped.Count} 张解不开被跳过（{skipped[0]}）。" : "");

            if (bmps.Count < 2)
            {
                result = jpegs[0];
                error  = $"竖拼降级：能解开的不足 2 张，result 里是第一张（{result.Length} 字节）。{degradeNote}";
                CaptureLog.Shot(error);
                return false;
            }

            // ---- 竖拼 ----
            var targetW = 0;
            // targetW is the width of the widest decoded frame, capped at maxWidth, and narrower
            // frames are stretched to it. Example: widths 800 and 1000 with maxWidth 1000 give
            // 1000.
            foreach (var b in bmps) targetW = Math.Max(targetW, b.Width);
            targetW = Math.Min(maxWidth, targetW);

            if (targetW <= 0)
            {
                // 按构造不会到这，留着兜底。
                result = jpegs[0];
                error  = $"竖拼降级：算出来的目标宽是 {targetW}，result 里是第一张（{result.Length} 字节）。{degradeNote}";
                CaptureLog.Shot(error);
                return false;
            }

            // 先按目标宽推出每张的绘制高度；总高超过 maxTotalHeight 时整体等比压进去。
            var heights = new double[bmps.Count];
            var total = 0.0;
            // Continuing the example: 800×600 scales by 1.25 to 750 and 1000×400 stays at 400, for
            // a total of 1150. With maxTotalHeight 920 the shrink factor is 0.8, giving heights of
            // 600 and 320.
            for (int i = 0; i < bmps.Count; i++)
            {
                // Taking the max with 1 keeps the ratio finite for a zero-width bitmap.
                var ratio = (double)targetW / Math.Max(bmps[i].Width, 1);
                heights[i] = bmps[i].Height * ratio;
                total += heights[i];
            }
            if (total > maxTotalHeight)
            {
                var shrink = maxTotalHeight / total;
                total = maxTotalHeight;
                for (int i = 0; i < heights.Length; i++) heights[i] *= shrink;
            }
            // The canvas is at least 1 pixel tall even when the heights round down.
            var totalH = Math.Max(1, (int)Math.Round(total));

            using (var composed = new Bitmap(targetW, totalH, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(composed))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode   = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                    // y accumulates the unrounded heights and is rounded once per frame, so
                    // rounding errors do not build up down the stack.
                    double y = 0;
                    for (int i = 0; i < bmps.Count; i++)
                    {
                        // Each frame is drawn at least 1 pixel tall. Its source rectangle is the
                        // whole frame, so GDI+ rescales both its width and its height into the
                        // destination.
                        var h = Math.Max(1, (int)Math.Round(heights[i]));
                        g.DrawImage(bmps[i],
                            new Rectangle(0, (int)Math.Round(y), targetW, h),
                            new Rectangle(0, 0, bmps[i].Width, bmps[i].Height),
                            GraphicsUnit.Pixel);
                        y += heights[i];
                    }
                }
                // Encoding happens inside the using block while the canvas is still alive, after
                // the Graphics has been disposed.
                result = JpegCodec.Encode(composed, quality);
            }

            CaptureLog.Shot($"竖拼：{bmps.Count} 张 → {targetW}x{totalH}，{result.Length} 字节");
            // 完整但有降级（有帧没解开 / 超过上限被截掉）——
            // 结果是真的「整段拼起来了」，可 error 独立声明降级原因。
            error = degradeNote.Length > 0 ? $"竖拼已完成但有降级：{degradeNote}" : null;
            return true;
        }
        catch (Exception ex)
        {
            // 其余 GDI+ 失败老样子退回第一张 jpeg：结果还在，但它退化了。
            result = jpegs[0];
            error  = $"竖拼失败，result 里退回第一张（{result.Length} 字节）：" +
                     $"{ex.GetType().Name}：{ex.Message}";
            CaptureLog.Shot(error);
            return false;
        }
        finally
        {
            // Bitmaps are disposed before the streams they may still read from. This runs on every
            // exit from the try, including the early downgrade returns.
            foreach (var b in bmps)  b.Dispose();
            foreach (var s in holds) s.Dispose();
        }
    }

    // rom 背后是 byte[] 时直接包回去，不多拷一份。
    private static MemoryStream AsStream(ReadOnlyMemory<byte> data)
    {
        // When the memory wraps a byte array, the stream reads that segment in place; otherwise
        // the bytes are copied once. Both kinds of stream are read-only.
        if (MemoryMarshal.TryGetArray(data, out var seg) && seg.Array is not null)
            return new MemoryStream(seg.Array, seg.Offset, seg.Count, writable: false, publiclyVisible: false);
        return new MemoryStream(data.ToArray(), writable: false);
    }
}
