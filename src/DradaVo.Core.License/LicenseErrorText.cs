/*
 * Turns license errors into display text that follows the interface language. IsEnglish chooses
 * the language from the in-app preference, or from the system culture when no preference is
 * stored. Describe switches on the error kind. Session and force-logout errors get fixed bilingual
 * text, and network errors get a prefix added to their message. Server rejections go through
 * Localized, which maps known server messages to English.
 */
using System.Globalization;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.License;

/// <summary>
/// 把许可证错误映射成可展示文案。服务端可能原样返回中文 `error` 字段，英文界面下
/// 直接展示就会出现中英混搭。这里的兜底保证：用户看到的始终跟随界面语言。
/// 语言来源是用户在应用内的语言选项（偏好项 `com.dradavo.app.uiLanguage`），
/// 未设置时回退到系统语言。中文界面下服务端消息原样展示。
/// </summary>
public static class LicenseErrorText
{
    /// <summary>确定当前是否英文界面。优先读取应用内语言偏好；未设置时回退到系统语言文化。</summary>
    public static bool IsEnglish(IPreferences prefs, string? systemLanguage = null)
    {
        var code = prefs.TryGetString(LicenseConstants.PrefUiLanguage);
        // An empty stored value counts as unset, so the system language decides.
        if (!string.IsNullOrEmpty(code))
            return code.ToLowerInvariant().StartsWith("en", StringComparison.Ordinal);
        // A non-null systemLanguage argument is used instead of the current UI culture.
        var t = systemLanguage ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Here only a "zh" prefix means Chinese, so "fr" returns true and "zh-Hant" returns false,
        // unlike the preference path, which requires "en".
        return !t.ToLowerInvariant().StartsWith("zh", StringComparison.Ordinal);
    }

    /// <summary>把一个许可证错误渲染为展示文案。</summary>
    public static string Describe(LicenseException ex, bool isEnglish) => ex.Kind switch
    {
        LicenseErrorKind.RemoteRejection => Localized(ex.Message, isEnglish),
        LicenseErrorKind.UnauthorizedSession => Tr(isEnglish,
            "登录状态已失效，请重新激活",
            "Session expired — please activate again"),
        LicenseErrorKind.ForceLogout => Tr(isEnglish,
            "管理员已强制关闭本会话",
            "This session was ended by the administrator"),
        LicenseErrorKind.Network =>
            Tr(isEnglish, "网络连接失败: ", "Network error: ") + ex.Message,
        _ => ex.Message,
    };

    // ––– internals –––

    private const string ForceQuitPrefix = "FORCE_QUIT:";
    private static string Tr(bool isEnglish, string zh, string en) => isEnglish ? en : zh;

    private static string Localized(string raw, bool isEnglish)
    {
        if (!isEnglish) return raw;
        // The prefix is removed only for the lookup, so "FORCE_QUIT:" followed by a known message
        // still finds its English entry.
        var key = raw.StartsWith(ForceQuitPrefix, StringComparison.Ordinal)
            ? raw[ForceQuitPrefix.Length..]
            : raw;
        if (Table.TryGetValue(key, out var en)) return en;
        // An exact table match wins; otherwise any message starting with this fixed status prefix
        // gets one generic English text, whatever follows it.
        if (key.StartsWith("卡密状态不可用", StringComparison.Ordinal)) return "This licence key is not usable";
        // Unknown messages come back unchanged, including any FORCE_QUIT: prefix.
        return raw;
    }

    /// <summary>服务端中文错误固定集合 → 英文。</summary>
    private static readonly IReadOnlyDictionary<string, string> Table =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["卡密不存在"] = "Licence key not found",
            ["卡密已过期"] = "This licence key has expired",
            ["卡密已禁用"] = "This licence key has been disabled",
            ["卡密已删除或不存在"] = "This licence key no longer exists",
            ["卡密不存在或已被删除，请重新激活"] = "This licence key no longer exists — please activate again",
            ["此卡密已绑定其他设备（一机一码）"] = "This key is already bound to another device",
            ["一机一码校验失败"] = "Device check failed — this key belongs to another device",
            ["设备不匹配"] = "Device mismatch",
            ["请求参数错误"] = "Invalid request",
            ["请求解密失败"] = "Could not verify the request",
            ["令牌无效"] = "Invalid token",
            ["令牌类型错误"] = "Invalid token type",
            ["未授权"] = "Not authorised",
        };
}
