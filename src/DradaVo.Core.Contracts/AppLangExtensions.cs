/*
 * Maps an app language to a speech locale tag and parses loose language strings.
 */
using System;

namespace DradaVo.Core.Contracts;

public static class AppLangExtensions
{
    public static string SpeechLocaleId(this AppLang lang)
    {
        return lang == AppLang.Zh ? "zh-CN" : "en-US";
    }

    public static AppLang Parse(string? raw)
    {
        var s = (raw ?? string.Empty).Trim().ToLowerInvariant();
        // The prefix test ignores case, so null, empty or any other value yields Zh.
        return s.StartsWith("en", StringComparison.Ordinal) ? AppLang.En : AppLang.Zh;
    }
}
