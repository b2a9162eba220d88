/*
 * Defines the single conclusion record used by all checks and the routine that fills a service
 * collection from a wiring package. 装配 works in a fixed order: rail wiring items, the hidden seam
 * and its derived interfaces, unwired placeholders, then conditional fallbacks, recording each
 * step in a ledger that 装配账本.核对 later checks against the built container. Null items and duplicate
 * rail IDs are logged as problems instead of stopping assembly.
 */
using DradaVo.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.App.Composition;

// ════════════════════════════════════════════════════════════════════════
//  验收结论 —— **核对表只有这一种输出**
// ════════════════════════════════════════════════════════════════════════

/// <summary>一条**检查结论**。判过与判红【都】留下这样一条：结论带**代号 + 说明 + 结果**。</summary>
public sealed record 核对结论(bool 过, string 代号, string 说明)
{
    public static 核对结论 通过(string 代号, string 说明) => new(true, 代号, 说明);
    public static 核对结论 判红(string 代号, string 说明) => new(false, 代号, 说明);
}

// ════════════════════════════════════════════════════════════════════════
//  装配 —— 轨道接线、隐身接缝及其派生、未接线占位、条件降级，逐项装进容器并记账
// ════════════════════════════════════════════════════════════════════════

/// <summary>按接线包把服务装进容器，返回记下每一步的装配账本。</summary>
public static class 装配核心
{
    public static 装配账本 装配(IServiceCollection services, 接线包 包)
    {
        if (services is null) throw new ArgumentNullException(nameof(services));
        if (包 is null) throw new ArgumentNullException(nameof(包));

        var 账本 = new 装配账本();
        var 见过的编号 = new HashSet<string>(StringComparer.Ordinal);

        foreach (var 项 in 包.轨道接线)
        {
            if (项 is null) { 账本.记问题("轨道接线列表里有一个 null 项。"); continue; }
            // A duplicate ID is only recorded; the item is still installed below.
            if (!见过的编号.Add(项.编号))
                账本.记问题($"轨道 {项.编号}-{项.名字} 被登记了两次。");
            // The before and after counts let the ledger flag an item that registered nothing.
            var 装前 = services.Count;
            项.装(services);
            账本.记一条轨道(new 接线记账(项.编号, 项.名字, 装前, services.Count));
        }

        // 隐身接缝本体，以及从它身上派生出来的接口
        services.Add(new ServiceDescriptor(包.隐身.接缝类型, sp => 包.隐身.造(sp), ServiceLifetime.Singleton));
        foreach (var 派 in 包.隐身.派生项)
        {
            if (派 is null) { 账本.记问题("隐身派生项列表里有一个 null 项。"); continue; }
            // Each derived interface is a singleton taken from the seam singleton, so all of them
            // share one seam instance.
            services.Add(new ServiceDescriptor(派.接口类型,
                sp => 派.从接缝取(sp.GetRequiredService(包.隐身.接缝类型)), ServiceLifetime.Singleton));
            账本.记派生(派);
        }
        账本.记隐身(包.隐身);

        foreach (var 项 in 包.未接线)
        {
            if (项 is null) { 账本.记问题("未接线列表里有一个 null 项。"); continue; }
            项.装占位(services);
            账本.记未接线(项);
        }

        // 条件降级：先试真实现，解析失败才退回占位，并把结果记进账
        foreach (var 项 in 包.条件降级)
        {
            if (项 is null) { 账本.记问题("条件降级列表里有一个 null 项。"); continue; }

            var 缺 = 依赖体检.缺哪些(services, 项.真实现类型);
            var 记账 = new 降级记账();
            // The ledger keeps a reference to 记账, which the factory below fills in only when the
            // seam is first resolved.
            账本.记条件降级(项, 缺, 记账);

            // Captures the latest existing registration as the real implementation; the descriptor
            // added below comes later, so it is the one the container resolves for the seam type.
            var 原 = services.LastOrDefault(d => d.ServiceType == 项.接缝类型);
            Func<IServiceProvider, object>? 取真的 = null;
            if (原 is not null)
            {
                if (原.ImplementationFactory is not null)
                    取真的 = 原.ImplementationFactory;
                else if (原.ImplementationInstance is not null)
                    取真的 = _ => 原.ImplementationInstance;
                else if (原.ImplementationType is not null)
                    取真的 = sp => ActivatorUtilities.CreateInstance(sp, 原.ImplementationType);
            }

            // As a singleton this factory runs once per root provider, so the flags reflect that
            // single attempt; any exception on the real path yields the placeholder instead.
            services.Add(new ServiceDescriptor(项.接缝类型, sp =>
            {
                if (取真的 is not null)
                {
                    try
                    {
                        var 真的 = 取真的(sp);
                        记账.用了真的 = true;
                        return 真的;
                    }
                    catch (Exception e)
                    {
                        记账.真的解析失败 = e.GetType().Name + "：" + e.Message;
                        return 项.造占位();
                    }
                }
                记账.真的解析失败 = "容器里根本没有 " + 项.接缝类型.Name + " 的真实现注册";
                return 项.造占位();
            }, ServiceLifetime.Singleton));
        }

        return 账本;
    }
}
