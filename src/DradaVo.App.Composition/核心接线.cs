using DradaVo.Chat.Pdf;
using DradaVo.Core.Asr;
using DradaVo.Core.Chat;
using DradaVo.Core.Contracts;
using DradaVo.Core.License;
using DradaVo.Core.Orchestration;
using DradaVo.Core.Realtime;
using DradaVo.Platform.Capture;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.App.Composition;

/// <summary>
/// **不需要 WPF 的全部轨道** —— App 在这份清单之上补它自己的 WPF 轨道；
/// 测试拿同一份清单在没有 WPF 的机器上装配、核对。
/// </summary>
public static class 核心接线
{
    /// <param name="投递">要投递器的轨道从这里领（缝名见 投递缝表）。</param>
    /// <param name="目录">日志、偏好、密存都写这里；App 传 数据目录.路径。</param>
    public static IReadOnlyList<接线项> 轨道(投递记账 投递, string 目录) =>
    [
        new("012", "平台端口", s =>
        {
            s.AddSingleton<ILogSink>(new 文件日志(目录));
            s.AddSingleton<IPreferences>(new 偏好文件(目录));
            s.AddSingleton<IClock, 系统时钟>();
            s.AddSingleton<IScheduler>(sp => new 线程池调度器(sp.GetRequiredService<ILogSink>().Write));
            s.AddSingleton<IHttpTransport, Http传输>();
            s.AddSingleton<IWebSocketFactory, WebSocket工厂>();
            s.AddSingleton<IAppInfo>(sp => new 应用信息(sp.GetRequiredService<ILogSink>().Write));
            s.AddSingleton<ISecureStore>(new 密存(目录));
            s.AddSingleton<IDeviceIdentityProvider>(new 设备身份(目录));
            s.AddSingleton<IIntegrityGuard, 完整性自检>();
            s.AddSingleton<IResumeStore>(new 简历存储(目录));
            s.AddSingleton(sp => new 语言偏好(sp.GetRequiredService<IPreferences>()));
            s.AddSingleton<ILanguagePreferences>(sp => sp.GetRequiredService<语言偏好>());
            s.AddSingleton<IUiLanguageObservable>(sp => sp.GetRequiredService<语言偏好>());
            s.AddSingleton(sp => new 威胁检测(sp.GetRequiredService<IScheduler>()));
            s.AddSingleton<IThreatDetector>(sp => sp.GetRequiredService<威胁检测>());
            s.AddSingleton<IThreatStatus>(sp => sp.GetRequiredService<威胁检测>());
        }),
        new("008", "授权", s => s.AddLicense(投递.给("AddLicense"))),
        new("010", "对话", s => s.AddChat(投递.给("AddChat"))),
        new("001", "PDF 简历", s => s.AddPdfResumeImport()),
        new("013", "实时转写与听题", s => s.AddRealtime(投递.给("AddRealtime"))),
        new("007", "本地识别", s => s.AddLocalAsr()),
        new("003", "编排", s => s.AddOrchestration(投递.给("AddOrchestration"))),
        new("004", "截屏与图像再压缩", s =>
        {
            s.AddSingleton<IImageRecompressor>(sp =>
            {
                CaptureLog.Sink = sp.GetService<ILogSink>();
                return new ImageRecompressor();
            });
            s.AddSingleton<IScreenCapture, ScreenCapture>();
        }),
    ];
}
