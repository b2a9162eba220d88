/*
 * Cuts text to at most a UTF-16 length without splitting a text element. It scans back from the
 * limit to a certain boundary, then walks whole elements forward until the next one would pass the
 * limit.
 */
using System;
using System.Globalization;

namespace DradaVo.Core.Contracts;

public static class GraphemeText
{
    private const int AnchorLookBehind = 1024;

    public static string CapUtf16(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        if (text.Length <= max) return text;

        int floor = Math.Max(0, max - AnchorLookBehind);
        int anchor = max;
        while (anchor > floor && !IsCertainBoundary(text, anchor)) anchor--;
        // If no certain boundary is found within the look-behind window, the forward walk starts
        // from index 0.
        if (!IsCertainBoundary(text, anchor)) anchor = 0;

        int cut = anchor;
        while (cut < max)
        {
            int len = StringInfo.GetNextTextElementLength(text, cut);
            if (cut + len > max) break;
            cut += len;
        }
        return text[..cut];
    }

    private static bool IsCertainBoundary(string s, int i)
    {
        if (i == 0) return true;
        char prev = s[i - 1];
        char cur = s[i];
        if (prev == '\n') return true;
        // Adjacent ASCII chars other than CR LF always split safely; any other pair counts as
        // uncertain.
        return prev < 128 && cur < 128 && !(prev == '\r' && cur == '\n');
    }
}
