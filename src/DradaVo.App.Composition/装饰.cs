/*
 * Replaces the last registration of T with one whose factory builds the original implementation
 * and passes it, with the provider, to a wrapping function, keeping the original lifetime; it must
 * run after T is registered.
 */
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.App.Composition;

/// <summary>
/// **把一项已经注册的服务「包一层」** —— 取它最后一条注册，换成「原实现外面包一层」的注册，生命周期不变。
/// </summary>
public static class 装饰
{
    /// <summary>给已注册的 <typeparamref name="T"/> 包一层。</summary>
    /// <typeparam name="T">被包的服务接口（明示，防误拉同接口的别个）。</typeparam>
    /// <param name="s">服务清单。</param>
    /// <param name="包">拿到「已经注册好的」实例与服务提供者，返回包好之后的。</param>
    /// <exception cref="InvalidOperationException">要包的接口<b>一次都没被注册过</b>，或注册形式认不出来。</exception>
    public static IServiceCollection 包一层<T>(this IServiceCollection s, Func<T, IServiceProvider, T> 包) where T : class
    {
        if (s is null) throw new ArgumentNullException(nameof(s));
        if (包 is null) throw new ArgumentNullException(nameof(包));

        // Only the last registration is wrapped; earlier registrations of T stay as they are.
        var 原 = s.LastOrDefault(d => d.ServiceType == typeof(T));
        if (原 is null)
            throw new InvalidOperationException("要包 " + typeof(T).Name + "，但它还没被注册 —— 装饰必须排在对方的 AddXxx() 之后。");

        Func<IServiceProvider, object> 造;
        if (原.ImplementationFactory is not null)
            造 = 原.ImplementationFactory;
        else if (原.ImplementationInstance is not null)
            造 = _ => 原.ImplementationInstance;
        else if (原.ImplementationType is not null)
            造 = sp => ActivatorUtilities.CreateInstance(sp, 原.ImplementationType);
        else
            throw new InvalidOperationException(typeof(T).Name + " 的注册形式认不出来，包不了。");

        s.Remove(原);
        // The wrapper runs each time the factory runs, so for a transient T every resolution is
        // wrapped afresh.
        s.Add(new ServiceDescriptor(typeof(T), sp => 包((T)造(sp), sp), 原.Lifetime));
        return s;
    }
}
