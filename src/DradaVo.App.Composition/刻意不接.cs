/*
 * Record for an interface deliberately left unwired, holding its Type and four free-text fields
 * exactly as given.
 */
namespace DradaVo.App.Composition;

/// <summary>
/// 刻意不接入的接口：归属、原因、何时接上、由谁负责撤除。
/// </summary>
public sealed record 刻意不接
{
    public 刻意不接(Type 接口, string 归属, string 为什么, string 何时接上, string 谁负责撤)
    { this.接口 = 接口; this.归属 = 归属; this.为什么 = 为什么; this.何时接上 = 何时接上; this.谁负责撤 = 谁负责撤; }
    public Type 接口 { get; init; }
    public string 归属 { get; init; }
    public string 为什么 { get; init; }
    public string 何时接上 { get; init; }
    public string 谁负责撤 { get; init; }
}
