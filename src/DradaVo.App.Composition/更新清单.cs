/*
 * Update manifest and check-result records, plus a numeric, segment-by-segment comparison of
 * dotted version strings.
 */
using System.Globalization;
namespace DradaVo.App.Composition;
/// <summary>更新清单。</summary>
public sealed record 更新清单(string Version, string Build, string DownloadUrl, string ReleaseNotes, bool Mandatory);
/// <summary>检查结果。</summary>
public sealed record 检查结果(更新结论 结论, 更新清单? 清单, string 说明);
/// <summary>版本比对。按点切段逐段比，长的一方余段当全 0。</summary>
public static class 版本号
{
    public static int 比较(string a, string b)
    {
        int[] xs = 切段(a), ys = 切段(b);
        for (int k = Math.Max(xs.Length, ys.Length), i = 0; i < k; i++)
        {
            int x = i < xs.Length ? xs[i] : 0, y = i < ys.Length ? ys[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }
    /// <summary>
    /// Null gives one segment of 0; non-numeric or overflowing segments also become 0, so "1.x"
    /// equals "1".
    /// </summary>
    private static int[] 切段(string v) => (v ?? string.Empty).Split('.')
        .Select(seg => int.TryParse(seg.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0).ToArray();
}
