namespace DradaVo.UI.Pages;

internal static class PreferenceKeys
{
    private const string Prefix = "com.dradavo.app.";
    public const string UiLanguage = Prefix + "uiLanguage";
    public const string ListenLanguage = Prefix + "listenLanguage";
    public const string ResponseLanguage = Prefix + "responseLanguage";
}
