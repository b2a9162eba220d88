/*
 * Settable flags recording real-implementation use and the resolution-failure text.
 */
namespace DradaVo.App.Composition;

/// <summary>
/// 记下这次组合有没有用上真实现，以及真实现解析失败的原因。
/// </summary>
public sealed class 降级记账
{
    public bool 用了真的 { get; set; }

    public string 真的解析失败 { get; set; }
}
