namespace DradaVo.Core.Contracts;

/// <summary>
/// Interface, listening and answer language.
/// </summary>
public enum AppLang
{
    Zh,
    En,
}
