using DradaVo.Core.Contracts;

namespace DradaVo.UI.Shell.Pure;

/// <summary>
/// 显示上限：80k 字符 + 字素边界。
/// </summary>
public static class DisplayText
{
    /// <summary>显示上限，防止超长文本撑爆界面层。</summary>
    public const int MaxDisplayChars = 80_000;

    /// <summary>超长截断（80k 字符 + 字素边界）。</summary>
    public static string Cap(string text, int max = MaxDisplayChars)
    {
        // max counts UTF-16 chars and defaults to 80,000; GraphemeText.CapUtf16 does the cutting.
        return GraphemeText.CapUtf16(text, max);
    }
}
