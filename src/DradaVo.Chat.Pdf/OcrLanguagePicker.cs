/*
 * Chooses an OCR language tag from the installed list by preference, returning the installed
 * spelling or null.
 */
namespace DradaVo.Chat.Pdf;

/// <summary>
/// OCR 识别器语言挑选（纯静态、可测）。<c>OcrEngine.IsLanguageSupported</c> 的纯内存替身：
/// 给定已装可用语言清单，按偏好顺序挑第一个命中的，否则 null。
/// </summary>
public static class OcrLanguagePicker
{
    /// <summary>精确匹配优先；其次容忍区域变体（偏好 <c>zh-Hans-CN</c> 而装了 <c>zh-CN</c>，反之亦然，按主标签匹配）。</summary>
    public static string? Pick(IReadOnlyList<string> preferred, IReadOnlyCollection<string> available)
    {
        // Exact case-insensitive matches are tried for every preference before any prefix match is
        // considered.
        foreach (var p in preferred)
        {
            foreach (var a in available)
                if (string.Equals(p, a, StringComparison.OrdinalIgnoreCase)) return a;
        }

        foreach (var p in preferred)
        {
            foreach (var a in available)
            {
                // A prefix match needs a hyphen boundary, so preferred zh-Hans-CN takes installed
                // zh-Hans, and preferred zh takes installed zh-CN.
                if (a.StartsWith(p + "-", StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith(a + "-", StringComparison.OrdinalIgnoreCase))
                    return a;
            }
        }

        return null;
    }
}
