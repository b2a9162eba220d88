/*
 * Removes bracketed noise markers from a transcript and collapses the leftover spaces. It returns
 * empty when under 70% of the remaining letters are Latin.
 */
using System;
using System.Text.RegularExpressions;

namespace DradaVo.Core.Asr
{
    // 清理识别结果：背景音会把 Whisper 哄成 `[Music]`、`(applause)` 之类的字面串，
    // 这里按形态删掉（`[`/`(` 开头、`]`/`)` 收尾、体长 ≤30），再合并空白。
    // 整段都是这种东西时结果为空。
    internal static class HallucinationFilter
    {
        public static string Clean(string raw)
        {
            string r = raw.Replace("\n", " ").Trim();
            // Latin 占比按剥掉括号标记后的文本算。
            string p = JunkMarkers.Replace(r, " ");
            while (p.Contains("  ")) { p = p.Replace("  ", " "); }
            p = p.Trim();

            // 没有字母时不过滤（否则纯数字输出会被清空）。
            int letters = 0, latin = 0;
            foreach (System.Text.Rune rune in p.EnumerateRunes())
            {
                if (System.Text.Rune.IsLetter(rune)) { letters++; if (rune.Value < 0x250) { latin++; } }
            }
            // Example: "你好 hello" has 7 letters, 5 of them below U+0250, so 5/7 ≈ 0.71 and the
            // text is kept; "你好 hi" gives 2/4 and returns empty.
            if (letters > 0 && latin / (double)letters < WhisperConstants.MinLatinLetterRatio) { return ""; }
            return p;
        }

        private static readonly Regex JunkMarkers =
            new Regex(WhisperConstants.JunkMarkerPattern, RegexOptions.CultureInvariant);
    }
}
