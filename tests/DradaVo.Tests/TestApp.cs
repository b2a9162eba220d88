using DradaVo.App.Composition;
using DradaVo.Core.Contracts;
using DradaVo.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.Tests;

/// <summary>
/// The program's own composition (核心接线 through 装配核心) with the outside world replaced:
/// the stand-in servers, a clock and timers the test drives, and the Win32 ports.
/// </summary>
internal sealed class TestApp : IDisposable
{
    public TestApp(Action<IServiceCollection>? replace = null)
    {
        Scheduler = new ManualScheduler(Clock);
        Gateway = new GatewayServer(Clock);
        Chat = new ChatServer(Gateway);
        Http = new StubTransport(LicenseServer, Gateway, Chat);
        var services = new ServiceCollection();
        Ledger = 装配核心.装配(services, new 接线包(核心接线.轨道(new 投递记账(a => a()), Dir), TestStealth.Declaration(real: true), [], []));
        services.AddSingleton<IHttpTransport>(Http);
        services.AddSingleton<IClock>(Clock);
        services.AddSingleton<IScheduler>(Scheduler);
        services.AddSingleton<ISystemWakeNotifier>(Wake);
        services.AddSingleton<IFilePicker>(Picker);
        services.AddSingleton<IPanelHost>(Panels);
        replace?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public string Dir { get; } = TempDir.Create();

    public ManualClock Clock { get; } = new();

    public ManualScheduler Scheduler { get; }

    public TestWake Wake { get; } = new();

    public LicenseServer LicenseServer { get; } = new();

    public GatewayServer Gateway { get; }

    public ChatServer Chat { get; }

    public StubFilePicker Picker { get; } = new();

    public StubPanelHost Panels { get; } = new();

    public StubTransport Http { get; }

    public 装配账本 Ledger { get; }

    public ServiceProvider Services { get; }

    public ISecureStore Secure => Get<ISecureStore>();

    public IPreferences Prefs => Get<IPreferences>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Starts behind the licence: a session token as a past activation left it.</summary>
    public TestApp WithSession(string token = "session-token")
    {
        Secure.Write(SecureKey.LicenseSession, token);
        return this;
    }

    public void Dispose() => Services.Dispose();
}
