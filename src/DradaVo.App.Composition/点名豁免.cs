/*
 * Record pairing an exempted interface Type with its reason.
 */
namespace DradaVo.App.Composition;

/// <summary>显式点名豁免的接口及其原因。</summary>
public sealed record 点名豁免
{
    public 点名豁免(Type 接口, string 为什么) { this.接口 = 接口; this.为什么 = 为什么; }
    public Type 接口 { get; init; }
    public string 为什么 { get; init; }
}
