/*
 * Data records for service wiring; each unwired item carries its own action that installs a
 * placeholder into the service collection.
 */
namespace DradaVo.App.Composition;

/// <summary>允许暂不接线的轨：归属、能力、原因，以及装占位的动作。</summary>
public sealed record 未接线项(string 归属, string 能力, string 为什么, Action<Microsoft.Extensions.DependencyInjection.IServiceCollection> 装占位);

public sealed record 接线包(
    IReadOnlyList<接线项> 轨道接线,
    隐身接线声明 隐身,
    IReadOnlyList<未接线项> 未接线,
    IReadOnlyList<条件降级> 条件降级);
