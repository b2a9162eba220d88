using DradaVo.Core.Contracts;

namespace DradaVo.Core.License;

/// <summary>
/// 许可证模块的站点常量与运行时默认值。
/// 站点地址与协议路径是稳定产品事实；<see cref="ClientFullVersion"/> 与 build 默认值仅作回退——
/// 真正的客户端版本由宿主启动代码注入（<c>LicenseModule.Create(appVersion:)</c>）。
/// </summary>
public static class LicenseConstants
{
    /// <summary>例行请求（激活/心跳）的超时</summary>
    public static readonly TimeSpan LicenseRequestTimeout = TimeSpan.FromSeconds(20);
    /// <summary>后台心跳间隔</summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(45);
    /// <summary>心跳节流容差（距上次成功心跳不足此值则跳过）</summary>
    public static readonly TimeSpan HeartbeatTolerance = TimeSpan.FromSeconds(5);
    /// <summary>宽限期：持续多久仍连不上服务器才视为彻底失联</summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromMinutes(10);
    /// <summary>系统睡眠唤醒后的静默预热延时</summary>
    public static readonly TimeSpan WakeHeartbeatDelay = TimeSpan.FromSeconds(3);
    /// <summary>logout 时等待在飞请求结案的最大时长；超时则强制退出</summary>
    public static readonly TimeSpan LogoutSettleTimeout = TimeSpan.FromSeconds(0.8);

    /// <summary>站点基础地址（生产）。集中在一处便于将来按构建切换。</summary>
    public const string LicenseBaseUrl = "https://dradavo.example";
    /// <summary>激活路径</summary>
    public const string ActivatePath = "/api/v1/license/activate";
    /// <summary>心跳路径</summary>
    public const string HeartbeatPath = "/api/v1/license/heartbeat";
    /// <summary>网关令牌路径</summary>
    public const string GatewayTokenPath = "/api/v1/gateway/token";
    /// <summary>平台叶子域名称：把传输层平台枚举映射为站点协议所用的字面量。
    /// Windows 发 "windows"，其余平台发 "macos"。</summary>
    public static string PlatformLiteral(PlatformKind kind) =>
        kind == PlatformKind.Windows ? "windows" : "macos";

    /// <summary>UI 语言偏好（zh/en），仅用于把服务端错误文案本地化为英文</summary>
    public const string PrefUiLanguage = "com.dradavo.app.uiLanguage";

    /// <summary>客户端完整版本号（如 "5.01 (4)"）。
    /// 这只是回退值；真正的值在启动时由宿主代码注入。</summary>
    public const string ClientFullVersion = "";

    /// <summary>回退用的版本号 SHORT</summary>
    public const string FallbackVersion = "5.01";
    /// <summary>回退用的构建号</summary>
    public const string FallbackBuild = "4";

    // ––– GatewayToken：客户端 AI 网关的 JWT(/api/v1/gateway/token) 续用偏好 –––
    /// <summary>是否持有网关令牌（bool 字符串：true/false）</summary>
    public const string PrefGatewayTokenEnabled = "com.dradavo.app.gatewayTokenEnabled";
    /// <summary>刷新阈值（到达后开始尝试续用）</summary>
    public const string PrefGatewayTokenRefreshAfter = "com.dradavo.app.gatewayTokenRefreshAfter";
    /// <summary>令牌到期时间（过此时间令牌必须重新建立）</summary>
    public const string PrefGatewayTokenExpiresAt = "com.dradavo.app.gatewayTokenExpiresAt";
    /// <summary>业务默认值：true</summary>
    public const bool GatewayTokenDefaultEnabled = true;

    /// <summary>网关令牌请求超时（网络故障时不阻塞激活流程）</summary>
    public static readonly TimeSpan GatewayTokenTimeout = TimeSpan.FromSeconds(12);
}
