/*
 * Resolves every public interface of a contract assembly through a caller-supplied function and
 * returns one conclusion per interface, plus a red conclusion for each exemption or
 * deliberately-unwired entry that no longer names a contract interface. Exemptions pass without
 * resolving, deliberately-unwired interfaces must fail to resolve, and all others must resolve to
 * a non-null instance. Stale-entry conclusions come first, then the interfaces in ordinal name
 * order.
 */
using System.Reflection;
using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// <summary>
/// **验收「点名」**：契约里的【每一个】能力接口都必须**解析得出**，否则判红。
///
/// 构建通过、容器能 Build 出来，都不代表每个能力都有注册 —— DI 在解析时才看有没有注册。
/// 这里把契约程序集里的接口逐个解析一遍，每个接口留一条结论。
///
/// ── 豁免与刻意不接 ──
///   · 豁免表：写明为什么它不该进容器的接口，直接判过；
///   · 刻意不接表：标着「刻意不接」的接口必须**解析不出来**，解析出来了就说明标记过期；
///   · 两张表里不再对应契约接口的条目都判红（过期）。
/// </summary>
public static class 点名
{
    /// <param name="契约程序集">装配期给出：要点名的接口都从这个程序集的公开类型里取。</param>
    /// <param name="解析">把「契约类型 → 容器里的实例」变成一个函数 —— 例如
    /// <c>rootProvider.GetRequiredService</c>。</param>
    /// <param name="豁免">带说明的豁免：这些接口不要求解析得出。</param>
    /// <param name="刻意不接表">**验收口径**：写明「何时接上、谁来撤」的刻意不接项。
    /// 标着刻意不接、却解析出了实例，就判红。</param>
    public static IReadOnlyList<核对结论> 点(
        Assembly 契约程序集,
        Func<Type, object> 解析,
        IReadOnlyList<点名豁免> 豁免,
        IReadOnlyList<刻意不接>? 刻意不接表 = null)
    {
        if (契约程序集 is null) throw new ArgumentNullException(nameof(契约程序集));
        if (解析 is null) throw new ArgumentNullException(nameof(解析));
        if (豁免 is null) throw new ArgumentNullException(nameof(豁免));
        // Null entries are skipped; two entries for the same interface make ToDictionary throw
        // ArgumentException.
        var 带说明的豁免 = 豁免.Where(x => x is not null).ToDictionary(x => x.接口, x => x.为什么);
        var 刻意不接 = (刻意不接表 ?? Array.Empty<刻意不接>()).Where(x => x is not null).ToDictionary(x => x.接口, x => x);
        var 结论 = new List<核对结论>();

        var 全部接口 = 契约程序集.GetExportedTypes().Where(t => t.IsInterface).ToList();

        // 带说明的豁免若**不再**对应契约里的任何接口 → 豁免过期
        foreach (var 过期 in 带说明的豁免.Keys.Where(t => !全部接口.Contains(t)))
            结论.Add(核对结论.判红("点名/豁免过期",
                $"豁免表里的 {过期.Name} 已经不在契约里了 —— 豁免过期，删掉它。"));

        // 刻意不接也一样：它不在契约里了 = 标记过期
        foreach (var 过期 in 刻意不接.Keys.Where(t => !全部接口.Contains(t)))
            结论.Add(核对结论.判红("点名/刻意不接过期",
                $"刻意不接表里的 {过期.Name} 已经不在契约里了 —— 标记过期，删掉它。"));

        foreach (var t in 全部接口.OrderBy(t => t.Name, StringComparer.Ordinal))
        {
            var 代号 = $"点名/{t.Name}";

            // An interface listed in both tables is treated as exempt and is never resolved.
            if (带说明的豁免.TryGetValue(t, out var 为什么)) { 结论.Add(核对结论.通过(代号, $"豁免：{为什么}")); continue; }

            if (刻意不接.TryGetValue(t, out var 刻一))
            {
                object? 意外 = null;
                // Any exception counts as not resolved, so only a non-null result turns this red.
                try { 意外 = 解析(t); } catch { /* 没注册也没关系 —— 那正是"刻意不接"的预期 */ }
                 结论.Add(意外 is null
                    ? 核对结论.通过(代号, $"刻意不接（{刻一.归属}）：{刻一.为什么}　→ 何时接上：{刻一.何时接上}　→ 谁负责撤：{刻一.谁负责撤}")
                    : 核对结论.判红(代号, $"标着「刻意不接」，实际却解析出了 {意外.GetType().Name} —— " +
                                            $"标记过期了，请 {刻一.谁负责撤} 把它从刻意不接表里删掉。"));
                continue;
            }

            object? 实例;
            try { 实例 = 解析(t); }
            catch (Exception e) { 结论.Add(核对结论.判红(代号, $"{t.Name} 注册了但构造不出来：{e.GetType().Name} {e.Message}")); continue; }

            // A resolver such as GetRequiredService throws instead of returning null, so with it
            // an unregistered interface lands in the catch above.
            结论.Add(实例 is null
                ? 核对结论.判红(代号, t.Name + " 解析不出实现 —— 没人注册它，也没在豁免表里。要么补上注册，要么写一条豁免说明为什么它不该进容器。")
                : 核对结论.通过(代号, 实例.GetType().Name));
        }
        return 结论;
    }
}
