/*
 * Copies the whole primary display into a GDI+ bitmap through a memory device context, then hands
 * it out either as a scaled JPEG or as tightly packed BGRA rows. Both public methods share
 * CaptureScreen and dispose its bitmap when done. Any GDI failure or exception yields null instead
 * of throwing, with the reason sent to CaptureLog. DpiAwareness.Ensure belongs before any window
 * exists, because the process's DPI awareness decides which pixel size the screen metrics report.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using DradaVo.Core.Contracts;

namespace DradaVo.Platform.Capture;

/// <summary>
/// 主显示器截屏：GetWindowDC(桌面) → BitBlt(SRCCOPY | CAPTUREBLT) 进兼容位图。
/// 给 AI 的截图按 ImageScaling.TargetForCapture 缩放后经 JpegCodec 编码；自检用的帧给原始 BGRA 像素。
/// 非 Windows 或 GDI 失败时返回 null（原因进 CaptureLog）。
/// </summary>
public sealed class ScreenCapture : IScreenCapture
{
    /// <summary>截图长边上限。</summary>
    public const int MaxSide = 1920;

    /// <summary>
    /// JPEG quality passed to JpegCodec.Encode on both the scaled and the unscaled path.
    /// </summary>
    public const double Quality = 0.85;

    public byte[]? CaptureJpeg()
    {
        using var shot = CaptureScreen();
        if (shot is null) return null;
        var (w, h) = ImageScaling.TargetForCapture(shot.Width, shot.Height, MaxSide);
        // When the target size equals the source size, the screenshot is encoded directly, which
        // avoids building and disposing a second bitmap.
        if (w == shot.Width && h == shot.Height) return JpegCodec.Encode(shot, Quality);
        using var scaled = JpegCodec.Scale(shot, w, h);
        return JpegCodec.Encode(scaled, Quality);
    }

    /// <summary>主显示器的 BGRA 像素（行跨度 = 宽×4，原点在屏幕 (0,0)）。</summary>
    public static (int Width, int Height, byte[] Bgra)? CaptureBgra()
    {
        using var shot = CaptureScreen();
        if (shot is null) return null;
        // Format32bppArgb stores bytes in memory as B, G, R, A, which is why the output is
        // described as BGRA.
        var data = shot.LockBits(new Rectangle(0, 0, shot.Width, shot.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // The output is packed at width×4 bytes per row; for example, a width of 1366 gives
            // 5464 bytes per row and 5464×height in total.
            var bytes = new byte[shot.Width * 4 * shot.Height];
            // Rows are copied one at a time because the bitmap's Stride can differ from width×4,
            // so a single bulk copy could misplace every row after the first.
            for (var y = 0; y < shot.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * shot.Width * 4, shot.Width * 4);
            return (shot.Width, shot.Height, bytes);
        }
        finally
        {
            // Runs even if the copy throws, so the bitmap is never left locked when the using
            // statement disposes it.
            shot.UnlockBits(data);
        }
    }

    private static Bitmap? CaptureScreen()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Gives the primary display size; for a process that is not DPI aware, Windows reports
        // scaled values here.
        var width = Native.GetSystemMetrics(Native.SM_CXSCREEN);
        var height = Native.GetSystemMetrics(Native.SM_CYSCREEN);
        var desktop = Native.GetDesktopWindow();
        var screenDc = Native.GetWindowDC(desktop);
        var memDc = Native.CreateCompatibleDC(screenDc);
        var bitmap = Native.CreateCompatibleBitmap(screenDc, width, height);
        var old = Native.SelectObject(memDc, bitmap);
        try
        {
            // CAPTUREBLT makes BitBlt include layered windows in the copy along with normal ones.
            if (!Native.BitBlt(memDc, 0, 0, width, height, screenDc, 0, 0, Native.SRCCOPY | Native.CAPTUREBLT))
            {
                CaptureLog.Shot($"BitBlt 失败 err={Marshal.GetLastWin32Error()}（{width}×{height}）");
                return null;
            }
            // The bitmap is deselected before FromHbitmap so that the finally block can delete the
            // HBITMAP; FromHbitmap makes its own copy of the pixels.
            Native.SelectObject(memDc, old);
            return Image.FromHbitmap(bitmap);
        }
        catch (Exception ex)
        {
            CaptureLog.Shot($"截屏失败：{ex.GetType().Name}：{ex.Message}");
            return null;
        }
        finally
        {
            // Releases in reverse order of creation, and runs on success, on a failed BitBlt and
            // on any exception.
            Native.DeleteObject(bitmap);
            Native.DeleteDC(memDc);
            Native.ReleaseDC(desktop, screenDc);
        }
    }
}

/// <summary>进程 DPI 感知：在第一个窗口之前调，返回实际生效的级别说明。</summary>
public static class DpiAwareness
{
    /// <summary>
    /// Returns a description of the level that took effect; on other platforms it changes nothing
    /// and returns a fixed note.
    /// </summary>
    public static string Ensure() => OperatingSystem.IsWindows() ? Native.TryMakeProcessDpiAware() : "非 Windows，不设置";
}
