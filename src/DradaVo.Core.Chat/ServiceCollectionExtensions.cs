using DradaVo.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DradaVo.Core.Chat;

/// <summary>
/// DI 注册扩展：把各服务接进宿主 IServiceCollection。
/// 各 Store 与 SelviDexService 用 TryAddSingleton —— 宿主若已自行注册则不覆盖；
/// 接口（IInterviewSessionStore / IInterviewContextStore / IAIChat / ICancellableAnalysis）解析到同一具体单例。
/// post 为可选的主线程投递器，原样传给 SelviDexService。
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Resolving IClock, IPreferences, IResumeStore, IFilePicker, IPanelHost, IPdfTextExtractor or
    /// the transport-side services fails unless the host registers them. ILogSink is optional
    /// everywhere, and IPreferences is optional only for the session store.
    /// </summary>
    public static IServiceCollection AddChat(
        this IServiceCollection services,
        Action<Action>? post = null)
    {
        if (services == null) throw new ArgumentNullException(nameof(services));
        // Each concrete store is registered before its interface forwarder, so both resolve to one
        // instance. With TryAdd, a host's earlier registration wins.
        services.TryAddSingleton<InterviewSessionStore>(sp => new InterviewSessionStore(
            sp.GetRequiredService<IClock>(), sp.GetService<IPreferences>()));
        services.TryAddSingleton<IInterviewSessionStore>(sp => sp.GetRequiredService<InterviewSessionStore>());
        // The context store gets a deferred IAIChat factory, not an instance, because
        // SelviDexService itself requires IInterviewContextStore. Resolving eagerly would form a
        // cycle.
        services.TryAddSingleton<InterviewContextStore>(sp => new InterviewContextStore(
            sp.GetRequiredService<IPreferences>(),
            sp.GetRequiredService<IResumeStore>(),
            sp.GetRequiredService<IFilePicker>(),
            sp.GetRequiredService<IPanelHost>(),
            sp.GetRequiredService<IPdfTextExtractor>(),
            sp.GetService<ILogSink>(),
            () => sp.GetRequiredService<IAIChat>()));
        services.TryAddSingleton<IInterviewContextStore>(sp => sp.GetRequiredService<InterviewContextStore>());
        services.TryAddSingleton<SelviDexService>(sp => new SelviDexService(
            sp.GetRequiredService<IHttpTransport>(),
            sp.GetRequiredService<IGatewayTokenService>(),
            sp.GetRequiredService<ISecureStore>(),
            sp.GetRequiredService<IPreferences>(),
            sp.GetRequiredService<ILanguagePreferences>(),
            sp.GetRequiredService<IInterviewContextStore>(),
            sp.GetRequiredService<IInterviewSessionStore>(),
            sp.GetRequiredService<IImageRecompressor>(),
            sp.GetRequiredService<IClock>(),
            sp.GetService<ILogSink>(),
            post));
        services.TryAddSingleton<IAIChat>(sp => sp.GetRequiredService<SelviDexService>());
        // ICancellableAnalysis 与 IAIChat 同指 SelviDexService 单例
        services.TryAddSingleton<ICancellableAnalysis>(sp => sp.GetRequiredService<SelviDexService>());
        return services;
    }
}

/// <summary>
/// 文本单元计数/截取。
/// <para>
/// 以 <see cref="System.Globalization.StringInfo.GetTextElementEnumerator(string)"/> 按<b>文本元素</b>（扩展字形簇）枚举，
/// 一个簇计为 1 个元素。
/// </para>
/// <para>
/// surrogate 安全：<c>Substring(0, n)</c> 可能截在代理对中间产出孤立代理项，截取一律按文本元素迭代构造子串。
/// </para>
/// </summary>
public static class TextUnits
{
    /// <summary>文本元素个数（字形簇数）。</summary>
    public static int Count(string s)
    {
        if (s.Length == 0) return 0;
        var n = 0;
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) n++;
        return n;
    }

    /// <summary>前缀截取：n 元素内完整返回，否则前 n 个簇，不碰代理对中间。</summary>
    public static string Prefix(string s, int n)
    {
        // A zero or negative n yields an empty string rather than throwing.
        if (n <= 0) return "";
        // Text elements never outnumber UTF-16 units. For example, "ab" with n = 5 is returned
        // unchanged without enumerating.
        if (s.Length <= n) return s;            // 元素 ≤ UTF-16 长度，快速通道
        var sb = new System.Text.StringBuilder(n);
        var i = 0;
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        // Whole clusters are appended. "e" plus U+0301 plus "x" with n = 1 returns two UTF-16
        // units.
        while (e.MoveNext() && i < n)
        {
            sb.Append((string)e.Current);
            i++;
        }
        return sb.ToString();
    }
}
