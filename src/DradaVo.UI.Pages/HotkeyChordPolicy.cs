/*
 * Decides whether a typed hotkey chord can be used. Normalize strips surrounding and inner spaces
 * and lowercases the text, and each check works on that form. Judge applies the rules in a fixed
 * order: blank input, then reserved modifiers, then shape. Blank and reserved input fall back to
 * the normalized default. Malformed input gives KeepCurrent, and a valid chord gives UseAsIs.
 */
using DradaVo.Core.Contracts;

namespace DradaVo.UI.Pages;

public static class HotkeyChordPolicy
{
    /// <summary>
    /// Entries here are matched as substrings of the whole normalized chord, not as whole tokens.
    /// </summary>
    private static readonly string[] Reserved = ["cmd", "command", "⌘", "win", "windows", "⊞"];

    /// <summary>
    /// Ordinal comparison is enough because tokens are already lowercased by Normalize.
    /// </summary>
    private static readonly HashSet<string> KnownModifiers = new(StringComparer.Ordinal)
    {
        "cmd", "command", "⌘",
        "shift", "⇧",
        "opt", "option", "alt", "⌥",
        "ctrl", "control", "⌃",
        "win", "windows", "⊞",
    };

    /// <summary>
    /// Null becomes empty. Only the space character is removed, not tabs, so " Shift + A " becomes
    /// "shift+a".
    /// </summary>
    public static string Normalize(string? raw)
        => (raw ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty);

    // 宽松判保留：命中任一保留子串就拒（子串匹配，故变体也吃得住——"command"、"windows" 等）
    public static bool UsesReservedModifier(string? raw)
    {
        var normalized = Normalize(raw);
        return Reserved.Any(r => normalized.Contains(r, StringComparison.Ordinal));
    }

    public static bool IsWellFormed(string? raw)
    {
        var normalized = Normalize(raw);
        // Blank input is never well formed.
        if (normalized.Length == 0) return false;

        var tokens = normalized.Split('+');
        if (tokens.Length == 0) return false;

        // The key must be the final token: a single letter a–z or digit 1–9, so "shift+0" and
        // "shift+f1" are both rejected.
        var last = tokens[^1];
        if (last.Length != 1) return false;
        char c = last[0];
        if (!((c >= 'a' && c <= 'z') || (c >= '1' && c <= '9'))) return false;

        // Every token before the key must be a known modifier. A bare key such as "a" has none and
        // passes, and repeated modifiers are accepted.
        for (int i = 0; i < tokens.Length - 1; i++)
        {
            if (!KnownModifiers.Contains(tokens[i])) return false;
        }

        return true;
    }

    /// <summary>
    /// Examples: null gives FallBackToDefault; "Win+A" gives FallBackToDefault; "shift+10" gives
    /// KeepCurrent with "shift+10"; "Ctrl + 5" gives UseAsIs with "ctrl+5".
    /// </summary>
    public static ChordOutcome Judge(string? raw, string defaultChord, out string resolved)
    {
        var normalized = Normalize(raw);

        if (normalized.Length == 0)
        {
            resolved = Normalize(defaultChord);
            return ChordOutcome.FallBackToDefault;
        }

        if (UsesReservedModifier(normalized))
        {
            resolved = Normalize(defaultChord);
            return ChordOutcome.FallBackToDefault;
        }

        if (!IsWellFormed(normalized))
        {
            resolved = normalized;
            return ChordOutcome.KeepCurrent;
        }

        resolved = normalized;
        return ChordOutcome.UseAsIs;
    }
}
