/*
 * Holds fixed settings for a chat client as compile-time constants and static readonly values: the
 * completions path, the current model and a set of retired model names, timeouts, preference keys,
 * token budgets, image settings, resume and PDF text limits, and history trimming sizes. It also
 * adds an extension that turns an AppLang into a two-letter code.
 */
using System;
using System.Collections.Generic;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.Chat;

public static class ChatConstants
{
    public const string PinnedBaseUrl = "https://www.qianyuanapi.top";
    public const string ChatCompletionsPath = "/v1/chat/completions";
    public const string PinnedModel = "gpt-5.5";
    /// <summary>
    /// Uses ordinal comparison, so a model name matches only with exact case and characters.
    /// </summary>
    public static readonly IReadOnlySet<string> StaleModels = new HashSet<string>(StringComparer.Ordinal)
    {
        "gpt-5.4", "gpt-4o-mini", "gpt-4o", "gpt-3.5-turbo",
    };
    /// <summary>
    /// The resource timeout (120 s) is 30 seconds longer than the per-request timeout (90 s).
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(90);
    public static readonly TimeSpan ResourceTimeout = TimeSpan.FromSeconds(120);

    public const bool GatewayTokenDefaultEnabled = true;

    /// <summary>
    /// All preference keys share the same reverse-domain prefix, so they stay grouped and apart
    /// from other stored keys.
    /// </summary>
    public const string PrefKeyGatewayTokenEnabled = "com.dradavo.app.gatewayTokenEnabled";
    public const string PrefKeyTargetCompany = "com.dradavo.app.targetCompany";
    public const string PrefKeyTargetRole = "com.dradavo.app.targetRole";
    public const string PrefKeyCodingLanguage = "com.dradavo.app.codingLanguage";
    public const string PrefKeyResumeFileName = "com.dradavo.app.resumeFileName";
    public const string PrefKeyInterviewPremise = "com.dradavo.app.interviewPremise";

    public const int PartialNoThrottleChars = 40;
    public static readonly TimeSpan PartialThrottle = TimeSpan.FromSeconds(0.10);
    public const int VisionMaxSide = 1280;
    public const double VisionQuality = 0.68;
    public const string VisionDetail = "low";
    public const int MaxTokensScreenshot = 2200;
    public const int MaxTokensTranscript = 1800;
    public const int MaxTokensPolishResume = 1200;
    public const double Temperature = 0.7;

    /// <summary>
    /// The raw resume cap for polishing (12,000 chars) is larger than the cap for prompts (8,000
    /// chars).
    /// </summary>
    public const int ResumeRawLimitForPolish = 12_000;
    public const int ResumePromptLimit = 8_000;
    public const int ResumeMinChars = 20;
    public const int ResumePolishMinChars = 80;
    public const int PdfOcrMaxPages = 8;
    public const double PdfOcrScale = 2.0;
    public const int PdfTextLayerMinChars = 40;
    public const int PdfOcrMinChars = 20;
    public static readonly IReadOnlyList<string> OcrLanguages =
        new[] { "zh-Hans", "zh-Hant", "en-US" };

    /// <summary>
    /// The session turn limit and the local history limit are both 40.
    /// </summary>
    public const int MaxSessionTurns = 40;
    public const int MaxLocalHistory = 40;
    public const int FullTurns = 5;
    public const int SummaryTurns = 10;
    public const int RecentAnswerLimit = 2_500;
    public const int EarliestQuestionLimit = 40;
    public const int EarliestShortAnswerLimit = 70;
    public const int EarlierQuestionLimit = 60;
    public const int EarlierShortAnswerLimit = 160;
    public const int ShortAnswerLimit = 160;
    public const int CodeSignatureLimit = 60;
    public const int HistoryQuestionLimit = 800;
    public const int HistoryCodeLimit = 8_000;
}

public static class AppLangRawValue
{
    /// <summary>
    /// Only AppLang.En maps to "en". Every other value, including an undefined enum value, maps to
    /// "zh".
    /// </summary>
    public static string RawValue(this AppLang lang) =>
        lang == AppLang.En ? "en" : "zh";
}
