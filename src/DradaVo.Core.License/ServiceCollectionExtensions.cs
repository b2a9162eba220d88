using DradaVo.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.Core.License;

/// <summary>
/// 许可证模块的 DI 装配：LicenseModule.Create 出来的各服务各注册一份单例。
/// 兑换刻意不接（见 契约豁免表），这里不传通道。
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <param name="post">通知的投递器，原样交给 LicenseService。</param>
    public static IServiceCollection AddLicense(this IServiceCollection services, Action<Action>? post)
    {
        if (services == null) throw new ArgumentNullException(nameof(services));
        services.AddSingleton(sp =>
        {
            var app = sp.GetService<IAppInfo>();
            return LicenseModule.Create(
                sp.GetRequiredService<IHttpTransport>(),
                sp.GetRequiredService<IClock>(),
                sp.GetRequiredService<IScheduler>(),
                sp.GetRequiredService<ISecureStore>(),
                sp.GetRequiredService<IPreferences>(),
                sp.GetRequiredService<IDeviceIdentityProvider>(),
                sp.GetRequiredService<IIntegrityGuard>(),
                sp.GetRequiredService<ISystemWakeNotifier>(),
                new DeferredSettlement(sp),
                app is null ? null : $"{app.Version} ({app.Build})",
                sp.GetService<ILogSink>() is { } log ? log.Write : null,
                post: post);
        });
        services.AddSingleton(sp => sp.GetRequiredService<LicenseModule>().License);
        services.AddSingleton<ILicenseQuery>(sp => sp.GetRequiredService<ILicenseService>());
        services.AddSingleton(sp => sp.GetRequiredService<LicenseModule>().GatewayToken);
        services.AddSingleton<IWireCrypto, WireCrypto>();
        return services;
    }

    /// <summary>
    /// 会话结算属于实时转写（它自己又要 ILicenseQuery）：登出真要结算时才去容器里取，构造时不取。
    /// </summary>
    private sealed class DeferredSettlement(IServiceProvider sp) : ISessionSettlement
    {
        public void SettleBlocking(TimeSpan timeout) => sp.GetRequiredService<ISessionSettlement>().SettleBlocking(timeout);
    }
}
