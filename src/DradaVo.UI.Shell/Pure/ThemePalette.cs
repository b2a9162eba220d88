/*
 * Parses the light and dark colour tables from hex strings once, when the type is first used; Of
 * hands out one of the two. Sizes, spacing, radii, strokes and fonts are single tables shared by
 * both variants. Both colour tables have the same 21 keys, so a lookup that works in one variant
 * also works in the other.
 */
namespace DradaVo.UI.Shell.Pure;

/// <summary>一个 ARGB 颜色。</summary>
public readonly record struct PaletteColor(byte A, byte R, byte G, byte B)
{
    /// <summary>"#RRGGBB" 或 "#AARRGGBB"。</summary>
    public static PaletteColor Hex(string hex)
    {
        // TrimStart drops leading '#' characters, but the length test uses the original string: 7
        // characters means RRGGBB with alpha 255, and anything else is read as AARRGGBB. For
        // example, "#2F6FEB" gives 0x2F6FEB, which is A=255, R=0x2F, G=0x6F, B=0xEB. The byte
        // casts keep the low 8 bits of each shift. Non-hex text makes Convert throw a
        // FormatException.
        var v = Convert.ToUInt32(hex.TrimStart('#'), 16);
        return hex.Length == 7
            ? new PaletteColor(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v)
            : new PaletteColor((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }
}

/// <summary>
/// 主题令牌的取值：颜色分深浅两套，尺寸、间距、圆角、描边、字体两套共用。
/// ThemeManager 按前缀（Gi.Color. / Gi.Brush. / Gi.Size. …）把它们做成资源字典。
/// </summary>
public static class ThemePalette
{
    /// <summary>
    /// Built by a static initializer, so a bad entry here makes the whole type fail with a
    /// TypeInitializationException.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PaletteColor> Light = Colors(new()
    {
        ["PanelBackground"] = "#F7F8FA", ["LoginBackground"] = "#EEF1F6", ["ControlBackground"] = "#E6E9EF",
        ["TextPrimary"] = "#1F2328", ["TextSecondary"] = "#57606A", ["Accent"] = "#2F6FEB", ["Danger"] = "#CF222E",
        ["Success"] = "#1A7F37", ["Divider"] = "#D0D7DE", ["CodeBlockBackground"] = "#F0F2F5", ["CodeBlockBorder"] = "#D0D7DE",
        ["Code.Plain"] = "#1F2328", ["Code.Keyword"] = "#8250DF", ["Code.ControlFlow"] = "#CF222E", ["Code.Type"] = "#0550AE",
        ["Code.Function"] = "#6639BA", ["Code.String"] = "#0A3069", ["Code.Number"] = "#0550AE", ["Code.Comment"] = "#6E7781",
        ["Code.Meta"] = "#953800", ["Code.Punctuation"] = "#57606A",
    });

    private static readonly IReadOnlyDictionary<string, PaletteColor> Dark = Colors(new()
    {
        ["PanelBackground"] = "#1E2127", ["LoginBackground"] = "#16181D", ["ControlBackground"] = "#2B2F36",
        ["TextPrimary"] = "#E6EDF3", ["TextSecondary"] = "#8B949E", ["Accent"] = "#58A6FF", ["Danger"] = "#F85149",
        ["Success"] = "#3FB950", ["Divider"] = "#30363D", ["CodeBlockBackground"] = "#161B22", ["CodeBlockBorder"] = "#30363D",
        ["Code.Plain"] = "#E6EDF3", ["Code.Keyword"] = "#D2A8FF", ["Code.ControlFlow"] = "#FF7B72", ["Code.Type"] = "#79C0FF",
        ["Code.Function"] = "#D2A8FF", ["Code.String"] = "#A5D6FF", ["Code.Number"] = "#79C0FF", ["Code.Comment"] = "#8B949E",
        ["Code.Meta"] = "#FFA657", ["Code.Punctuation"] = "#8B949E",
    });

    /// <summary>
    /// Any variant other than Dark gets the light table.
    /// </summary>
    public static IReadOnlyDictionary<string, PaletteColor> Of(ThemeVariant variant) => variant == ThemeVariant.Dark ? Dark : Light;

    /// <summary>
    /// Shared by both variants; the keys are the suffixes that ThemeManager adds after its prefix.
    /// </summary>
    public static IReadOnlyDictionary<string, double> Sizes { get; } = new Dictionary<string, double>
    {
        ["Micro"] = 11, ["Caption"] = 12, ["Body"] = 13, ["MonoSmall"] = 13, ["Title"] = 18,
    };

    public static IReadOnlyDictionary<string, double> Spaces { get; } = new Dictionary<string, double>
    {
        ["S"] = 4, ["M"] = 8, ["L"] = 16,
    };

    public static IReadOnlyDictionary<string, double> Radii { get; } = new Dictionary<string, double>
    {
        ["Panel"] = 10, ["Control"] = 6,
    };

    public static IReadOnlyDictionary<string, double> Strokes { get; } = new Dictionary<string, double>
    {
        ["Hairline"] = 1,
    };

    /// <summary>
    /// Each value is a comma-separated family list tried in order; for example, Mono falls back
    /// from Cascadia Mono to Consolas and then Courier New.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Fonts { get; } = new Dictionary<string, string>
    {
        ["Mono"] = "Cascadia Mono, Consolas, Courier New", ["UI"] = "Segoe UI, Microsoft YaHei UI",
    };

    /// <summary>
    /// Keeps the key and replaces only the value, parsing each entry with PaletteColor.Hex.
    /// </summary>
    private static IReadOnlyDictionary<string, PaletteColor> Colors(Dictionary<string, string> hex)
        => hex.ToDictionary(kv => kv.Key, kv => PaletteColor.Hex(kv.Value));
}
