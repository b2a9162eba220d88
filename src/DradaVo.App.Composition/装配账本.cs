/*
 * Holds what 装配 recorded and turns it into conclusions. 核对 emits them in a fixed order:
 * assembly-time problems, one per rail, one for the hidden seam, one per derived interface, one
 * red per unwired item, then one per conditional fallback. Fallback results depend on flags set
 * when the seam was resolved, and 核对 does not resolve those seams itself, so they should be
 * resolved before 核对 runs or they report as never resolved.
 */
using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// <summary>一条轨道接线前后容器里的注册条数。</summary>
public sealed record 接线记账(string 编号, string 名字, int 装前, int 装后)
{
    /// <summary>
    /// For example, 10 registrations before and 13 after gives 3.
    /// </summary>
    public int 增量 => 装后 - 装前;
}

/// <summary>
/// **装配账本** —— 装配期记下的每一步，事后对容器逐项核对，产出 <see cref="核对结论"/>。
/// </summary>
public sealed class 装配账本
{
    private readonly List<接线记账> _轨道 = new();
    private readonly List<string> _装配期问题 = new();
    private readonly List<未接线项> _未接线 = new();
    /// <summary>
    /// The 降级记账 in each tuple is the same object the fallback factory mutates.
    /// </summary>
    private readonly List<(条件降级 项, IReadOnlyList<Type> 缺, 降级记账 记账)> _条件降级 = new();
    private readonly List<接缝派生项> _派生 = new();

    public IReadOnlyList<接线记账> 轨道 => _轨道;
    public 隐身接线声明? 隐身 { get; private set; }
    public IReadOnlyList<string> 装配期问题 => _装配期问题;
    public IReadOnlyList<未接线项> 未接线 => _未接线;
    public IReadOnlyList<(条件降级 项, IReadOnlyList<Type> 缺, 降级记账 记账)> 条件降级 => _条件降级;
    public IReadOnlyList<接缝派生项> 派生 => _派生;

    internal void 记条件降级(条件降级 项, IReadOnlyList<Type> 缺, 降级记账 记账) => _条件降级.Add((项, 缺, 记账));
    internal void 记未接线(未接线项 项) => _未接线.Add(项);
    internal void 记一条轨道(接线记账 行) => _轨道.Add(行);
    internal void 记派生(接缝派生项 项) => _派生.Add(项);
    internal void 记隐身(隐身接线声明 声明) => 隐身 = 声明;
    internal void 记问题(string 问题) => _装配期问题.Add(问题);

    public IReadOnlyList<核对结论> 核对(Func<Type, object> 解析)
    {
        if (解析 is null) throw new ArgumentNullException(nameof(解析));
        var 结论 = new List<核对结论>();

        foreach (var 问题 in _装配期问题)
            结论.Add(核对结论.判红("", 问题));

        foreach (var 行 in _轨道)
        {
            var 代号 = "轨道/" + 行.编号;
            // Only a positive delta passes; zero or negative is red.
            结论.Add(行.增量 > 0
                ? 核对结论.通过(代号, $"{行.编号}-{行.名字} 装了 {行.增量} 格")
                : 核对结论.判红(代号, $"{行.编号}-{行.名字} 的注册扩展【一格都没装】。要么那条轨道的 AddXxx 是空动作，要么 App 调错了扩展方法。这种失败在此之前是完全静默的 —— 容器照样 Build 得出来。"));
        }

        结论.Add(核对隐身(解析));

        foreach (var 派 in _派生)
        {
            var 代号 = "派生/" + 派.接口类型.Name;
            object? 实例;
            try { 实例 = 解析(派.接口类型); }
            catch (Exception e) { 结论.Add(核对结论.判红(代号, $"解析 {派.接口类型.Name} 抛了 {e.GetType().Name}：{e.Message}")); continue; }

            结论.Add(实例 is null
                ? 核对结论.判红(代号, 派.接口类型.Name + " 解析不出来 —— 它从隐身接缝上派生，**没有它，编排器整个退回占位**。")
                : 核对结论.通过(代号, $"{派.接口类型.Name} → {实例.GetType().Name}（从接缝派生）"));
        }

        // Every unwired item is red, since only a placeholder is registered for it.
        foreach (var 项 in _未接线)
            结论.Add(核对结论.判红("未接线/" + 项.能力, $"{项.能力} 归 {项.归属}，现在只有占位实现，功能不成立。原因：{项.为什么}"));

        foreach (var (项, 缺, 记账) in _条件降级)
        {
            var 代号 = "条件降级/" + 项.接缝类型.Name;
            var 体检 = 缺.Count == 0
                ? "（一层深的体检：都注册了）"
                : "（一层深还差：" + string.Join(" / ", 缺.Select(t => t.Name)) + "）";

            // Three outcomes: the real implementation being used passes, a recorded failure is
            // red, and neither flag set means the seam was never resolved, which is also red.
            if (记账.用了真的)
                结论.Add(核对结论.通过(代号, $"{项.接缝类型.Name} 用的是**真实现** {项.真实现类型.Name}（{项.归属}）—— 整条依赖链解析通过"));
            else if (记账.真的解析失败 is { } 失败)
                结论.Add(核对结论.判红(代号, $"{项.接缝类型.Name} **退回占位** —— {项.真实现类型.Name}（{项.归属}）解析失败：" + 失败 + 体检));
            else
                结论.Add(核对结论.判红(代号, 项.接缝类型.Name + " 本次启动**从没被解析过** —— 用的是真实现还是占位，这一轮答不了。（不算绿：前提不成立时判绿等于替一个没发生的事背书。）" + 体检));
        }

        return 结论;
    }

    /// <summary>
    /// Checks run in order and the first failure returns: declaration present, resolves to
    /// non-null, not the fallback type, implements the seam, exactly the declared type, and reports
    /// itself as real. The fallback check comes before the assignability check, so a fallback that
    /// implements the seam is reported as a fallback.
    /// </summary>
    private 核对结论 核对隐身(Func<Type, object> 解析)
    {
        const string 代号 = "隐身接线";
        if (隐身 is null)
            return 核对结论.判红(代号, "装配时没有任何隐身接线声明 —— 悬浮窗【不会被密封】，隐身徽章恒显示「隐身未验证」。（正常路径下这一条不该出现：声明是 接线包 的必填构造参数。）");

        object? 实例;
        try { 实例 = 解析(隐身.接缝类型); }
        catch (Exception e) { return 核对结论.判红(代号, $"解析 {隐身.接缝类型.Name} 时抛了 {e.GetType().Name}：{e.Message}"); }

        if (实例 is null)
            return 核对结论.判红(代号, "容器里没有 " + 隐身.接缝类型.Name + " —— 壳会退到兜底实现，悬浮窗不密封、自检恒为「未验证」。");

        var 类型 = 实例.GetType();
        if (隐身.兜底类型.IsAssignableFrom(类型))
            return 核对结论.判红(代号, "隐身接缝解析出来的是【兜底实现】" + 类型.Name + " —— 容器里有这一格，但它不隐身。这不是「忘了注册」，是「注册成了不干活的那个」，两种要分开报。");
        if (!隐身.接缝类型.IsAssignableFrom(类型))
            return 核对结论.判红(代号, $"解析出的 {类型.Name} 不是 {隐身.接缝类型.Name} 的实现。");
        // Exact type equality, so a subclass of the declared implementation is red.
        if (类型 != 隐身.实现类型)
            return 核对结论.判红(代号, $"隐身接缝解析出的是 {类型.Name}，而声明的实现是 {隐身.实现类型.Name}。" + "两者不一致时不放行 —— 账本按声明核对，不按「看起来能用」核对。");

        bool 是真的;
        try { 是真的 = 隐身.是真实现(实例); }
        catch (Exception e) { return 核对结论.判红(代号, $"问 {类型.Name} 是不是真实现时抛了 {e.GetType().Name}：{e.Message}"); }

        if (!是真的)
            return 核对结论.判红(代号, 类型.Name + " 自己说它**不是**真的隐身实现（有真实现=false）—— 悬浮窗不会被密封。");

        return 核对结论.通过(代号, $"隐身接线已接上：{隐身.接缝类型.Name} → {类型.Name}（不是兜底，且自称真实现）" + "。★ 接上 ≠ 隐身成立 —— 真证据是抓帧自检与截图。");
    }

    public static IReadOnlyList<核对结论> 只要红的(IEnumerable<核对结论> 全部) => 全部.Where(c => !c.过).ToList();
}
