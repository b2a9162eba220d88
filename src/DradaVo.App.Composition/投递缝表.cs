namespace DradaVo.App.Composition;

/// <summary>
/// 需要跨线程投递 UI 线程的组合根 <c>Add*</c>（投递器缝线）。
///
/// <para>
/// <b>方法名的权威在这里，不在测试里</b>。
/// </para>
/// </summary>
public static class 投递缝表
{
    /// <summary>全部需要投递器的缝。</summary>
    public static IReadOnlyList<投递缝> 全部 { get; } =
    [
        new("DradaVo.Platform.Audio", "AddAudio",
            "OnFrame / OnLevel / OnStreamStopped 留在 WASAPI 采集线程"),
        new("DradaVo.Core.Realtime", "AddRealtime",
            "实时转写是单线程状态机：就绪超时、等最终稿、看门狗、静音提交全在调度器回调里改状态"),
        new("DradaVo.Core.License", "AddLicense",
            "8 个通知站点在心跳的线程池线程上发 —— 含 LicenseForceQuit（退出进程）"),
        new("DradaVo.Core.Chat", "AddChat",
            "onPartial 在线程池线程上同步调 → 每一道流式答案都可能抛跨线程"),
        new("DradaVo.Core.Orchestration", "AddOrchestration",
            "热键自愈静默空转（EnsureRunning 从非 UI 线程调会拒绝并只打日志）；流式答案同上"),
    ];

    /// <summary>方法名单，给自引清单测试用。</summary>
    public static IReadOnlyList<string> 方法名 { get; } =
        [.. 全部.Select(static x => x.方法)];
}
