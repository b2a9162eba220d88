using System;

namespace DradaVo.UI.Shell.Pure;

/// <summary>
/// 可见性门控的订阅生命周期 —— 一台有状态的机器，而不是两个布尔：
///
///   Unmounted --OnLoaded--&gt; Subscribed --OnUnloaded--&gt; Unmounted
///
/// 两条不变量：
///   • 任意时刻订阅数 ∈ {0, 1}，以 IsAttached 判定；
///   • 重复 OnLoaded / 重复 OnUnloaded 都是幂等的。
/// </summary>
public sealed class MountedSubscription<TSource> where TSource : class
{
    private readonly Func<TSource?> _source;
    private readonly Action<TSource> _attach;
    private readonly Action<TSource> _detach;
    /// <summary>
    /// The attached instance is remembered, so detach always gets the same object even if the
    /// source later returns another one.
    /// </summary>
    private TSource? _attachedTo;

    public MountedSubscription(Func<TSource?> source, Action<TSource> attach, Action<TSource> detach)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _attach = attach ?? throw new ArgumentNullException(nameof(attach));
        _detach = detach ?? throw new ArgumentNullException(nameof(detach));
    }

    /// <summary>当前是否持有一条生效订阅。</summary>
    public bool IsAttached => _attachedTo is not null;

    /// <summary>
    /// 挂上订阅。已挂着时忽略重复 Loaded；
    /// 来源返回 null 时保持 Unmounted。
    /// </summary>
    public void OnLoaded()
    {
        if (_attachedTo is not null)
        {
            return;
        }

        // The source is read on each load, not at construction.
        var now = _source();
        if (now is null)
        {
            return;
        }

        // If attach throws, the state stays unattached.
        _attach(now);
        _attachedTo = now;
    }

    /// <summary>幂等: 没挂着时直接返回。</summary>
    public void OnUnloaded()
    {
        if (_attachedTo is null)
        {
            return;
        }

        var was = _attachedTo;
        // The state is cleared before detach, so a throwing or re-entrant detach cannot run twice
        // for one attach.
        _attachedTo = null;
        _detach(was);
    }
}
