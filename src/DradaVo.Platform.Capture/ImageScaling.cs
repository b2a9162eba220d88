using System;

namespace DradaVo.Platform.Capture;

/// <summary>
/// 单帧 / 单张图的缩放目标尺寸 —— 纯函数。
///
/// ① 截图帧          → TargetForCapture  ：等比缩到长边 ≤ maxSide，宽至少 640、高至少 360
/// ② 给面试端 / AI 的图 → TargetForRecompress：任意比例，长边 ≤ maxSide
/// </summary>
public static class ImageScaling
{
    /// <summary>
    /// 单帧缩放目标。源尺寸不合法时返回 (640, 360)。
    /// </summary>
    public static (int w, int h) TargetForCapture(int srcW, int srcH, int maxSide)
    {
        if (srcW <= 0 || srcH <= 0) return (640, 360);
        // Example: 2560×1440 with maxSide 1280 gives 1280×720. The 640/360 floors apply after
        // scaling, so 1000×200 at maxSide 800 gives 800×360.
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(srcW, srcH));
        return (Math.Max(640, (int)(srcW * scale)),
                Math.Max(360, (int)(srcH * scale)));
    }

    /// <summary>
    /// 给面试端 / AI 的图用：等比，长边 ≤ <paramref name="maxSide"/>，不放大。
    ///
    /// <paramref name="srcW"/> / <paramref name="srcH"/> ≤ 1 时原样返回（退化入参的出口）。
    /// </summary>
    public static (int w, int h) TargetForRecompress(int srcW, int srcH, int maxSide)
    {
        if (srcW <= 1 || srcH <= 1) return (srcW, srcH);
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(srcW, srcH));
        // Rounding comes before the floor of 1, so 3000×2 at maxSide 1000 gives 1000×1.
        return (Math.Max(1, (int)Math.Round(srcW * scale)),
                Math.Max(1, (int)Math.Round(srcH * scale)));
    }
}
