/*
 * Resource-key string constants for the style dictionary. Each key starts with "Gi." followed by a
 * category. All collects every constant so the whole set can be enumerated. The constants are
 * compile-time strings, so any consumer that spells the same literal resolves to the same
 * resource.
 */
namespace DradaVo.UI.Pages;

/// <summary>
/// 样式字典的资源键。控件的 ResourceKey 写这些常量，别另起炉灶写字面量。
/// </summary>
public static class ThemeKeys
{
    // Color / Brush
    public const string BrushLoginBackground = "Gi.Brush.LoginBackground";
    /// <summary>
    /// Font and size keys sit in the first group with the login brush, but they are resource
    /// entries, not brushes.
    /// </summary>
    public const string FontMono             = "Gi.Font.Mono";
    public const string SizeMonoSmall        = "Gi.Size.MonoSmall";

    // TextBlock styles
    public const string TextBrand       = "Gi.Text.Brand";
    public const string TextBrandSub    = "Gi.Text.BrandSub";
    public const string TextPageTitle   = "Gi.Text.PageTitle";
    /// <summary>
    /// All values are distinct, so each key maps to exactly one dictionary entry.
    /// </summary>
    public const string TextPageSubtitle= "Gi.Text.PageSubtitle";
    public const string TextLabel       = "Gi.Text.Label";
    public const string TextBody        = "Gi.Text.Body";
    public const string TextCaption     = "Gi.Text.Caption";
    public const string TextHint        = "Gi.Text.Hint";
    public const string TextAccent      = "Gi.Text.Accent";
    public const string TextDanger      = "Gi.Text.Danger";
    public const string TextMono        = "Gi.Text.Mono";
    public const string TextMonoAccent  = "Gi.Text.MonoAccent";
    public const string TextChip        = "Gi.Text.Chip";
    public const string TextQuestion    = "Gi.Text.Question";
    /// <summary>
    /// SectionHeader omits the "Text." segment used by the other text styles, so its value cannot
    /// be derived from that pattern.
    /// </summary>
    public const string SectionHeader   = "Gi.SectionHeader";

    // Buttons
    public const string ButtonPrimary   = "Gi.Button.Primary";
    public const string ButtonSecondary = "Gi.Button.Secondary";
    public const string ButtonGhost     = "Gi.Button.Ghost";
    public const string ButtonFaint     = "Gi.Button.Faint";

    // Inputs
    public const string TextBox         = "Gi.TextBox";
    public const string InputTextArea   = "Gi.Input.TextArea";
    public const string InputToggle     = "Gi.Input.Toggle";
    public const string InlineOption    = "Gi.InlineOption";

    // Surfaces
    public const string SurfacePanel    = "Gi.Surface.Panel";
    public const string SurfaceCard     = "Gi.Surface.Card";
    public const string SurfaceDragHandle="Gi.Surface.DragHandle";
    public const string Divider         = "Gi.Divider";

    // Converters
    public const string BoolToVisibility = "Gi.BoolToVisibility";
    public const string TextToVisibility = "Gi.TextToVisibility";
    /// <summary>
    /// Any key added to this class must also be added to All, or code that enumerates All will not
    /// see it.
    /// </summary>
    public const string TokenToBrush     = "Gi.TokenToBrush";

    /// <summary>全部资源键的集合。</summary>
    public static IReadOnlyCollection<string> All { get; } =
    [
        BrushLoginBackground,
        FontMono, SizeMonoSmall,
        TextBrand, TextBrandSub, TextPageTitle, TextPageSubtitle,
        TextLabel, TextBody, TextCaption, TextHint, TextAccent, TextDanger,
        TextMono, TextMonoAccent, TextChip, TextQuestion, SectionHeader,
        ButtonPrimary, ButtonSecondary, ButtonGhost, ButtonFaint,
        TextBox, InputTextArea, InputToggle, InlineOption,
        SurfacePanel, SurfaceCard, SurfaceDragHandle, Divider,
        BoolToVisibility, TextToVisibility, TokenToBrush,
    ];
}
