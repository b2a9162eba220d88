namespace DradaVo.App.Composition;

/// <summary>轨道 0（条件4 · 图纸3.0-4）：条件1/2 允许的未接线轨。</summary>
public sealed record 未接线项(string 归属, string 能力, string 为什么, Action<Microsoft.Extensions.DependencyInjection.IServiceCollection> 装占位);

/// <summary>
/// Bundles all composition input: track wiring, the hidden declaration, unwired tracks, downgrades.
/// </summary>
public sealed record 接线包(
    IReadOnlyList<接线项> 轨道接线,
    隐身接线声明 隐身,
    IReadOnlyList<未接线项> 未接线,
    IReadOnlyList<条件降级> 条件降级);
