using DradaVo.Core.Contracts;

namespace DradaVo.Core.License;

/// <summary>
/// 许可证模块组合根：许可、网关令牌与兑换服务共享同一组端口——传输
/// （<see cref="IHttpTransport"/>）、时间（<see cref="IClock"/>）、调度（<see cref="IScheduler"/>）、
/// 安全存储（<see cref="ISecureStore"/>）、偏好（<see cref="IPreferences"/>）、设备身份
/// （<see cref="IDeviceIdentityProvider"/>）、完整性（<see cref="IIntegrityGuard"/>）与系统唤醒通知
/// （<see cref="ISystemWakeNotifier"/>）。
/// </summary>
public sealed record LicenseModule(
    ILicenseService License,
    IGatewayTokenService GatewayToken,
    IRedeemService Redeem)
{
    /// <summary>按平台端口接线出许可证模块全部服务。兑换服务仅在提供通道时构造。</summary>
    /// <param name="http">平台 HttpClient 桥接（激活/心跳/网关令牌）</param>
    /// <param name="clock">时钟（计时与有效期本地判定）</param>
    /// <param name="scheduler">后台调度（定时器与心跳节流）</param>
    /// <param name="secure">安全存储</param>
    /// <param name="prefs">一般偏好</param>
    /// <param name="device">设备身份提供者</param>
    /// <param name="integrity">完整性验证</param>
    /// <param name="wake">系统唤醒通知</param>
    /// <param name="settlement">会话结案端口，以延迟取值的方式交给许可证服务</param>
    /// <param name="appVersion">客户端版本头（null 时回退到模块常量）</param>
    /// <param name="log">诊断日志出口</param>
    /// <param name="redeemChannel">兑换通道（非 null 时才构造兑换服务）</param>
    /// <param name="post">通知投递器，交给许可证服务</param>
    /// <returns>模块服务集合</returns>
    public static LicenseModule Create(
        IHttpTransport http,
        IClock clock,
        IScheduler scheduler,
        ISecureStore secure,
        IPreferences prefs,
        IDeviceIdentityProvider device,
        IIntegrityGuard integrity,
        ISystemWakeNotifier wake,
        ISessionSettlement settlement,
        string? appVersion = null,
        Action<string>? log = null,
        IAgentRedeemChannel? redeemChannel = null,
        Action<Action>? post = null)
    {
        // Only null triggers the fallback, giving "5.01 (4)"; an empty appVersion is sent as it
        // is.
        var clientVersion = appVersion ?? $"{LicenseConstants.FallbackVersion} ({LicenseConstants.FallbackBuild})";
        // Settlement is passed as a lambda so the license service reads it lazily. The same
        // clientVersion string goes to both the license and gateway-token services.
        var license = new LicenseService(http, clock, scheduler, secure, prefs, device, integrity, wake,
            () => settlement, clientVersion, log, post);
        var gatewayToken = new GatewayTokenService(http, clock, secure, prefs, device, clientVersion, log);
        // Without a redeem channel, Redeem stays null, so callers must check it before use.
        var redeem = redeemChannel is null
            ? null
            : new AgentRedeemService(redeemChannel, prefs, log);
        return new LicenseModule(license, gatewayToken, redeem);
    }
}
