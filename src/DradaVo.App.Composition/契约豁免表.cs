using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// <summary>
/// 契约表有、注册体里没有的接口——每个都<b>点名</b>才不是「恰好不在」。
/// </summary>
public static class 契约豁免表
{
    /// <summary>
    /// 这些接口<b>对容器而言不该有一份全局单例</b>；真正的持有方写在说明里。
    /// </summary>
    public static IReadOnlyList<点名豁免> 契约() =>
    [
        new 点名豁免(typeof(IStealthWindow),
            "每个窗口一个，由 IStealthBinder.Bind(handleProvider, tag) 现造 —— 不是单例"),
        new 点名豁免(typeof(IStealthManager),
            "从 IStealthBinder.Manager 上取，不单独注册"),
        new 点名豁免(typeof(IWebSocketLink),
            "一条连接一个，由 IWebSocketFactory.Open(url, headers) 产出"),
        new 点名豁免(typeof(ITranscribeSession),
            "一次会话一个，由实时转写服务开出来"),
        new 点名豁免(typeof(IOrchestratorState),
            "从 IUiCommands.State 上取（契约只规定「能读什么 + 会通知」，不规定编排器怎么存）"),
    ];

    /// <summary>
    /// <b>刻意不接</b>的实现 —— 接上它比不接更糟，所以这里是「否」。
    /// </summary>
    public static IReadOnlyList<刻意不接> 刻意不接的() =>
    [
        new 刻意不接(
            typeof(IRedeemService),
            "授权网关",
            "代理兑换的端点今天既不在卡密后端上，走遗留后端又必然发不出请求。★ 宁可不显示，也不要给用户一个点下去必然报错的按钮",
            "代理兑换已决定不做；将来单独立项做了，AddLicense 传一个通道进来即可，授权与设置页都不用改",
            "授权网关（它传了通道，这一格当场变红，那是设计不是意外）"),
    ];
}
