/*
 * Hands out the single dispatcher to factories by seam name and accepts only names listed in 投递缝表.
 * It records each name once under a lock, so that 漏了的 can list table entries that were never
 * claimed.
 */
namespace DradaVo.App.Composition;

/// <summary>
/// 记下「这次组合都把投递器交给了哪些工厂」。
/// </summary>
public sealed class 投递记账
{
    private readonly Action<Action> _投递器;
    private readonly List<string> _领过 = [];
    private readonly Lock _门 = new();

    public 投递记账(Action<Action> 投递器) =>
        _投递器 = 投递器 ?? throw new ArgumentNullException(nameof(投递器));

    /// <summary>
    /// 工厂<b>领一次</b> <paramref name="缝名"/> 的投递器；缝名必须已登记在 <see cref="投递缝表"/> 里。
    /// </summary>
    public Action<Action> 给(string 缝名)
    {
        if (!投递缝表.方法名.Contains(缝名, StringComparer.Ordinal))
            throw new ArgumentException(
                $"「{缝名}」不在 投递缝表 里。新开的缝要先登记进表，再来领。",
                nameof(缝名));
        // Repeat claims are recorded once, so 记下的 holds at most one entry per table name.
        lock (_门)
            if (!_领过.Contains(缝名, StringComparer.Ordinal)) _领过.Add(缝名);
        return _投递器;
    }

    /// <summary>记下的。</summary>
    public IReadOnlyList<string> 记下的()
    {
        lock (_门) return [.. _领过];
    }

    /// <summary>机器自问自答：<b>投递缝表里有、而这次组合没领过的</b>。</summary>
    public IReadOnlyList<string> 漏了的()
    {
        var 领 = 记下的();
        // Compares against a snapshot, so claims made meanwhile may be missed.
        return[..投递缝表.方法名.Where(m => !领.Contains(m, StringComparer.Ordinal))];
    }
}
