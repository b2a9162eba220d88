namespace DradaVo.UI.Pages;

public static class BrushToken
{
    public const string Accent = nameof(Accent);
    public const string Danger = nameof(Danger);
}
