using System.Collections.Generic;

namespace DradaVo.Core.Contracts;

/// <summary>
/// A concatenation plan: the total canvas size after concatenating multiple images vertically (in pixels).
/// </summary>
public sealed record StitchPlan(int Width, int TotalHeight, IReadOnlyList<(int W, int H)> Sizes);

/// <summary>
/// Stitching planner: scales all frames uniformly to the same width (based on the widest width and capped by maxWidth), and then arranges them from top to bottom.
/// The total height is required to not exceed maxTotalHeight (scale down proportionally).
/// </summary>
public static class StitchPlanner
{
    public static StitchPlan? Plan(IReadOnlyList<(int W, int H)> sizes, int maxWidth, int maxTotalHeight)
    {
        // A single frame needs no stitching, so fewer than two sizes yields no plan.
        if (sizes.Count < 2) return null;

        var width = 0;
        foreach (var (w, _) in sizes)
        {
            if (w > width) width = w;
        }

        // Example: widths 800 and 1200 with maxWidth 1000 give targetW 1000, so the 800x600 frame
        // becomes 1000x750.
        var targetW = width < maxWidth ? width : maxWidth;
        // This happens when no frame has a positive width or maxWidth is not positive.
        if (targetW <= 0) return null;

        var scaledHeights = new List<double>(sizes.Count);
        var sumH = 0.0;
        foreach (var (w, h) in sizes)
        {
            // A non-positive width is treated as 1 to avoid dividing by zero, so that frame's
            // height is multiplied by targetW.
            var ratioSource = w <= 0 ? 1 : w;
            var ratio = (double)targetW / ratioSource;
            var scaledH = h * ratio;
            scaledHeights.Add(scaledH);
            sumH += scaledH;
        }

        if (sumH > maxTotalHeight)
        {
            // Example: scaled heights summing to 3000 with a cap of 2000 are all multiplied by
            // about 0.667.
            var factor = maxTotalHeight / sumH;
            sumH = maxTotalHeight;
            for (var i = 0; i < scaledHeights.Count; i++)
            {
                scaledHeights[i] *= factor;
            }
        }

        var ints = new List<(int, int)>(scaledHeights.Count);
        foreach (var h in scaledHeights)
        {
            // Each row is truncated, so the rows can add up to a few pixels less than TotalHeight.
            ints.Add((targetW, (int)h));
        }

        return new StitchPlan(targetW, (int)sumH, ints);
    }
}
