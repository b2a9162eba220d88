namespace DradaVo.UI.Pages;

internal static class AppIdentity
{
    public const string DisplayName = "DradaVo";
}
