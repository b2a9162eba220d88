using System.Windows;
using DradaVo.App.Composition;
using DradaVo.Core.Contracts;
using DradaVo.Core.Orchestration;
using DradaVo.Platform.Audio;
using DradaVo.Platform.Capture;
using DradaVo.Platform.Dialogs;
using DradaVo.Platform.Hotkeys;
using DradaVo.Platform.Power;
using DradaVo.Platform.Window;
using DradaVo.SelfCheck;
using DradaVo.UI.Pages;
using DradaVo.UI.Pages.ViewModels;
using DradaVo.UI.Shell.Pure;
using DradaVo.UI.Shell.Theme;
using DradaVo.UI.Shell.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo;

/// <summary>
/// 程序入口：装配全部轨道，把核对与点名里红的逐条记进日志，再查授权、亮第一个面板。
/// </summary>
public partial class DesktopApp : Application
{
    /// <summary>发行清单地址的偏好键；默认不配，更新检查器据此判「未配置」。</summary>
    public const string ManifestUrlKey = "com.dradavo.app.updateManifestUrl";

    private ServiceProvider? _services;
    private ThemeManager? _theme;
    private 定时更新? _updates;
    private bool _shuttingDown;
    private bool _shutDown;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var dpi = DpiAwareness.Ensure();
        Dispatcher.ShutdownStarted += (_, _) => _shuttingDown = true;
        _theme = new ThemeManager(new SystemThemeSource());
        _theme.AttachTo(this);
        RichAnswerView.Theme = _theme;
        CopyCodeButton.Theme = _theme;

        var post = new 投递记账(PostToUi);
        var services = new ServiceCollection();
        var tracks = 核心接线.轨道(post, 数据目录.路径).Concat(WpfTracks(post)).ToList();
        var ledger = 装配核心.装配(services, new 接线包(tracks, WindowStealthBinder.Declaration(
            [new 接缝派生项(typeof(IStealthVerifier), binder => new CaptureSelfCheck((IStealthBinder)binder))]), [], []));
        _services = services.BuildServiceProvider();

        var log = _services.GetRequiredService<ILogSink>();
        log.Write("[App] DPI 感知：" + dpi);
        var checks = ledger.核对(_services.GetService!)
            .Concat(点名.点(typeof(ILogSink).Assembly, _services.GetService!, 契约豁免表.契约(), 契约豁免表.刻意不接的()));
        foreach (var red in 装配账本.只要红的(checks))
        {
            log.Write($"[App] ✗ {red.代号} {red.说明}");
        }

        StartUpdateChecks(log);
        _services.GetRequiredService<IHotkeyStatus>().Reapply();
        StartLicence(log);
    }

    /// <summary>需要 WPF 或 Win32 的轨道，接在 核心接线.轨道 之后。</summary>
    private IEnumerable<接线项> WpfTracks(投递记账 post) =>
    [
        new("006", "Win32 端口", s =>
        {
            s.AddSingleton<ISystemWakeNotifier, SystemWakeNotifier>();
            s.AddSingleton<IFilePicker, ResumeFilePicker>();
            s.AddAudio(post.给("AddAudio"));
            s.AddSingleton<IHotkeyStatus>(sp => new HotkeyService(post.给("AddOrchestration"), sp.GetRequiredService<IPreferences>(), sp.GetRequiredService<Orchestrator>()));
        }),
        new("009", "面板外壳", s =>
        {
            s.AddSingleton<ToolbarViewModel>();
            s.AddTransient<IPanelContent>(sp =>
            {
                var toolbar = new ToolbarView(sp.GetRequiredService<ToolbarViewModel>());
                toolbar.AttachThreatDetector(sp.GetRequiredService<IThreatDetector>());
                return toolbar;
            });
            s.AddSingleton<AnswerPanel>();
            s.AddTransient<IPanelContent>(sp => sp.GetRequiredService<AnswerPanel>());
            s.AddSingleton<IPanelHost>(sp => new PanelHost(sp.GetServices<IPanelContent>, sp.GetRequiredService<IStealthBinder>(), sp.GetRequiredService<ILogSink>(),
                sp.GetRequiredService<IPreferences>().TryGetBool(SettingsViewModel.AnswerManualInputKey) ?? false));
        }),
        new("002", "业务页面", s =>
        {
            s.AddBusinessPages();
            s.AddSingleton<IRemoteSettingsGateway, RemoteSettingsGateway>();
        }),
    ];

    /// <summary>
    /// 校验本地会话，之后的面板、心跳、授权失效与强制下线都交给编排器（强退时它请 App 退出）。
    /// 没有有效授权时亮登录页。
    /// </summary>
    private async void StartLicence(ILogSink log)
    {
        var license = _services!.GetRequiredService<ILicenseService>();
        var orchestrator = _services.GetRequiredService<Orchestrator>();
        orchestrator.QuitRequested += Shutdown;
        var licensed = await license.ValidateSessionAsync();
        log.Write(licensed ? "[App] 授权有效" : "[App] 未授权：等待卡密登录。" + license.LastError);
        orchestrator.Start(licensed);
    }

    private void StartUpdateChecks(ILogSink log)
    {
        var sp = _services!;
        var prefs = sp.GetRequiredService<IPreferences>();
        var checker = new 更新检查器(sp.GetRequiredService<IHttpTransport>(), sp.GetRequiredService<IClock>(), prefs,
            sp.GetRequiredService<IAppInfo>(), prefs.TryGetString(ManifestUrlKey), log.Write);
        _updates = new 定时更新(sp.GetRequiredService<IScheduler>(), checker,
            result => PostToUi(() => UpdateDialog.ShowIfNewer(result)), log.Write);
        _updates.首查();
    }

    /// <summary>把闭包送到 UI 线程：已在 UI 线程就当场跑，关闭中就丢掉（投递决策）。</summary>
    private void PostToUi(Action action)
    {
        switch (投递决策.该怎么走(Dispatcher.CheckAccess(), _shuttingDown, _shutDown))
        {
            case 投递去向.当场跑:
                action();
                break;
            case 投递去向.排到UI队列:
                Dispatcher.BeginInvoke(action);
                break;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _shuttingDown = true;
        _updates?.Dispose();
        _services?.Dispose();
        _theme?.Dispose();
        _shutDown = true;
        base.OnExit(e);
    }
}
