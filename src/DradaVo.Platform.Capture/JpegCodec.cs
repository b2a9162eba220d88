/*
 * Encodes bitmaps as JPEG at a quality from 0 to 1 and scales bitmaps with high-quality
 * interpolation, both through GDI+. The JPEG encoder is looked up by MIME type on first use and
 * kept in a static field.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DradaVo.Platform.Capture;

/// <summary>
/// JPEG 编码 + 插值缩放的最小封装。
/// </summary>
internal static class JpegCodec
{
    /// <summary>
    /// This stays null until the first successful lookup.
    /// </summary>
    private static ImageCodecInfo _jpegCodec;

    /// <summary>整个进程找一次，找到后缓存。</summary>
    private static ImageCodecInfo JpegEncoder()
    {
        if (_jpegCodec is not null) return _jpegCodec;
        foreach (var codec in ImageCodecInfo.GetImageEncoders())
            if (codec.MimeType == "image/jpeg") { _jpegCodec = codec; return codec; }
        // Thrown when no installed encoder has the JPEG MIME type. ImageRecompressor catches it
        // along with other exceptions.
        throw new InvalidOperationException("这台机器上找不到 JPEG 编码器（GDI+ 异常）");
    }

    public static byte[] Encode(Bitmap bmp, double quality)
    {
        // Quality is clamped to the range 0–1 and converted to a percentage: 0.7 gives 70, 1.5
        // gives 100 and -0.2 gives 0.
        var q = (long)Math.Round(Math.Max(0, Math.Min(1, quality)) * 100);
        using (var ep = new EncoderParameters(1))
        using (var qp = new EncoderParameter(Encoder.Quality, q))
        using (var ms = new MemoryStream())
        {
            ep.Param[0] = qp;
            bmp.Save(ms, JpegEncoder(), ep);
            return ms.ToArray();
        }
    }

    public static Bitmap Scale(Bitmap src, int w, int h)
    {
        // 返回的 Bitmap 由调用方 Dispose。
        var dst = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        try
        {
            using var g = Graphics.FromImage(dst);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode   = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.SmoothingMode     = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.DrawImage(src, new Rectangle(0, 0, w, h),
                        new Rectangle(0, 0, src.Width, src.Height), GraphicsUnit.Pixel);
            return dst;
        }
        catch
        {
            // The new bitmap is disposed on failure, so only a bitmap that is returned needs
            // disposing by the caller.
            dst.Dispose();
            throw;
        }
    }
}
