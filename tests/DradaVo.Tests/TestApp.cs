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
    /// <param name="post">The UI poster; by default actions run where they are posted.</param>
    public TestApp(Action<IServiceCollection>? replace = null, Action<Action>? post = null)
    {
        Scheduler = new ManualScheduler(Clock);
        Gateway = new GatewayServer(Clock);
        Chat = new ChatServer(Gateway);
        Sockets = new RealtimeSockets(Sessions);
        Http = new StubTransport(LicenseServer, Gateway, Chat, Sessions, Settings, Whisper);
        var services = new ServiceCollection();
        Ledger = 装配核心.装配(services, new 接线包(核心接线.轨道(new 投递记账(post ?? (a => a())), Dir), TestStealth.Declaration(real: true), [], []));
        services.AddSingleton<IHttpTransport>(Http);
        services.AddSingleton<IClock>(Clock);
        services.AddSingleton<IScheduler>(Scheduler);
        services.AddSingleton<ISystemWakeNotifier>(Wake);
        services.AddSingleton<IFilePicker>(Picker);
        services.AddSingleton<IPanelHost>(Panels);
        services.AddSingleton<IWebSocketFactory>(Sockets);
        services.AddSingleton<ISystemAudioCapture>(Audio);
        services.AddSingleton(Whisper);
        services.AddSingleton<IScreenCapture>(Screen);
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

    public RealtimeSessionServer Sessions { get; } = new();

    public RealtimeSockets Sockets { get; }

    public WhisperServer Whisper { get; } = new();

    public SettingsServer Settings { get; } = new();

    public StubAudioDevice Audio { get; } = new();

    public StubFilePicker Picker { get; } = new();

    public StubScreen Screen { get; } = new();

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

    /// <summary>
    /// Starts behind the licence the way the program itself does after a restart with the licence
    /// server out of reach: a stored session is kept within the offline grace.
    /// </summary>
    public async Task<TestApp> BehindLicenceAsync()
    {
        WithSession();
        LicenseServer.Online = false;
        Assert.True(await Get<ILicenseService>().ValidateSessionAsync());
        return this;
    }

    /// <summary>Waits for work that runs off the test's thread (WebSocket receive loops).</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    public void Dispose() => Services.Dispose();
}
