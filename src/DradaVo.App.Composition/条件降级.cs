namespace DradaVo.App.Composition;

/// <summary>
/// 一个构造真实现时可能失败的接缝，以及没有真实现时顶上去的占位。
/// </summary>
/// <param name="接缝类型">代码改接它的类型（通常是个 <c>IService</c>）。</param>
/// <param name="真实现类型">
/// 构造它时会失败的那个类型。<b>可以等于 <paramref name="接缝类型"/></b>。
/// </param>
/// <param name="归属">这个接缝由谁负责（任务号 + 一句话原因）。</param>
/// <param name="造占位">没有真实现时造什么顶上去。</param>
public sealed record 条件降级(
    System.Type 接缝类型,
    System.Type 真实现类型,
    string 归属,
    System.Func<object> 造占位);
