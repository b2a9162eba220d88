namespace DradaVo.Core.Contracts;

/// <summary>
/// Interface, listening and answer language. ZhCN and English are the same two values under the
/// names some callers use, so either spelling compares equal.
/// </summary>
public enum AppLang
{
    Zh,
    En,
    ZhCN = Zh,
    English = En,
}
