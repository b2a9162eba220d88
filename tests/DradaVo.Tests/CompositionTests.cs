/*
 * Tests how the app's services are composed. The tests build a ServiceCollection from the core
 * tracks plus test-made ones, run the ledger's checks against the built provider, and assert which
 * check codes pass or fail. The checks cover a track that registers nothing, the stealth seam
 * resolving to its real or fallback binder, and the contract roll call with its exemption and
 * deliberate-gap tables. Other tests cover the poster ledger's seam table and routing decision,
 * and read the shipped app.manifest; TestStealth supplies binders with no window behind them.
 */
using DradaVo.App.Composition;
using DradaVo.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.Tests;

public sealed class CompositionTests
{
    private readonly string _dir = TempDir.Create();

    [Fact]
    public void The_core_tracks_register_and_a_track_that_registers_nothing_is_red()
    {
        var services = new ServiceCollection();
        // An extra track, code 099, whose registration action does nothing, so its check must fail
        // while track 012 passes.
        var tracks = 核心接线.轨道(new 投递记账(a => a()), _dir).Append(new 接线项("099", "空轨", _ => { })).ToList();

        // real: true makes the declaration's factory build RealBinder, whose IsReal is true, so
        // the stealth check passes.
        var ledger = 装配核心.装配(services, new 接线包(tracks, TestStealth.Declaration(real: true), [], []));
        using var sp = services.BuildServiceProvider();
        var checks = ledger.核对(sp.GetService!);

        Assert.Contains(checks, c => c.代号 == "轨道/012" && c.过);
        Assert.Contains(checks, c => c.代号 == "轨道/099" && !c.过);
        Assert.Contains(checks, c => c.代号 == "隐身接线" && c.过);
        Assert.IsType<文件日志>(sp.GetRequiredService<ILogSink>());
    }

    [Fact]
    public void Every_contract_resolves_from_the_core_tracks_but_those_the_windows_app_adds()
    {
        using var app = new TestApp();
        var post = new 投递记账(a => a());
        // Runs every core track's registration against a throwaway collection. Doing so claims
        // seams in post, and AddAudio is the only one left unclaimed.
        核心接线.轨道(post, TempDir.Create()).ToList().ForEach(t => t.装(new ServiceCollection()));

        // Joins the ledger's checks with the roll call over every contract in IClock's assembly
        // and keeps only the failures. Exactly the three listed below are expected, compared in
        // sorted order.
        var reds = 装配账本.只要红的(app.Ledger.核对(app.Services.GetService!)
            .Concat(点名.点(typeof(IClock).Assembly, app.Services.GetService!, 契约豁免表.契约(), 契约豁免表.刻意不接的())));

        Assert.Equal(["点名/IHotkeyStatus", "点名/IPanelContent", "点名/IStealthVerifier"], reds.Select(r => r.代号).Order());
        Assert.Equal(["AddAudio"], post.漏了的());
    }

    [Fact]
    public void A_stealth_seam_that_resolves_to_its_fallback_is_red()
    {
        var services = new ServiceCollection();
        // With no tracks and real: false, the factory returns FallbackBinder, whose IsReal is
        // false, so the stealth check fails.
        var ledger = 装配核心.装配(services, new 接线包([], TestStealth.Declaration(real: false), [], []));
        using var sp = services.BuildServiceProvider();

        var stealth = Assert.Single(ledger.核对(sp.GetService!), c => c.代号 == "隐身接线");

        Assert.False(stealth.过);
    }

    [Fact]
    public void 点名_passes_exemptions_and_deliberate_gaps_and_reds_what_cannot_be_resolved()
    {
        // Only IClock resolves. IRedeemService passes as a deliberate gap and IWebSocketLink
        // passes through one of the tables, while IHttpTransport, unlisted and unresolved, fails.
        var registered = new Dictionary<Type, object> { [typeof(IClock)] = new 系统时钟() };
        object? Resolve(Type t) => registered.GetValueOrDefault(t);

        var checks = 点名.点(typeof(IClock).Assembly, Resolve!, 契约豁免表.契约(), 契约豁免表.刻意不接的())
            .ToDictionary(c => c.代号);

        Assert.True(checks["点名/IClock"].过);
        Assert.True(checks["点名/IWebSocketLink"].过);
        Assert.True(checks["点名/IRedeemService"].过);
        Assert.False(checks["点名/IHttpTransport"].过);

        // A deliberate gap that suddenly resolves, and an exemption for a type outside the contracts, are stale.
        registered[typeof(IRedeemService)] = new Redeem();
        var stale = 点名.点(typeof(IClock).Assembly, Resolve!, [new 点名豁免(typeof(string), "不在契约里")], 契约豁免表.刻意不接的());
        Assert.Contains(stale, c => c.代号 == "点名/IRedeemService" && !c.过);
        Assert.Contains(stale, c => c.代号 == "点名/豁免过期" && !c.过);
    }

    [Fact]
    public void The_poster_ledger_accepts_only_seams_in_the_table_and_names_the_unclaimed()
    {
        var ledger = new 投递记账(a => a());

        // After AddChat is passed to 给 it no longer appears in 漏了的, while AddLicense, never
        // passed, still does. A name outside the table throws.
        ledger.给("AddChat");

        Assert.Throws<ArgumentException>(() => ledger.给("AddNothing"));
        Assert.DoesNotContain("AddChat", ledger.漏了的());
        Assert.Contains("AddLicense", ledger.漏了的());
        // The two calls differ only in the second flag, and that flag alone changes the outcome
        // from queued to dropped.
        Assert.Equal(投递去向.丢弃因为在关闭, 投递决策.该怎么走(在UI线程上: false, 已开始关闭: true, 已关完: false));
        Assert.Equal(投递去向.排到UI队列, 投递决策.该怎么走(false, false, false));
    }

    [Fact]
    public void The_shipped_manifest_declares_per_monitor_v2_and_windows_10()
    {
        // Reads the app.manifest that sits beside the test binaries.
        var reading = 清单审计.读(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "app.manifest")));

        var dpi = 清单审计.推断(reading);

        Assert.True(dpi.IsPerMonitorV2);
        Assert.True(清单审计.声明了Win10(reading));
        Assert.True(reading.账平);
    }

    private sealed class Redeem : IRedeemService
    {
    }
}

/// <summary>A stealth seam for compositions built in tests, where no window exists.</summary>
internal static class TestStealth
{
    /// <summary>
    /// The factory picks the binder from real, and the check reads IsReal, so the ledger's stealth
    /// check passes only with real: true.
    /// </summary>
    public static 隐身接线声明 Declaration(bool real) => new(
        typeof(IStealthBinder), typeof(RealBinder), typeof(FallbackBinder),
        _ => real ? new RealBinder() : new FallbackBinder(),
        o => ((IStealthBinder)o).IsReal, []);

    internal class FallbackBinder : IStealthBinder, IStealthManager
    {
        public virtual bool IsReal => false;

        public IStealthManager Manager => this;

        public IReadOnlyList<IStealthWindow> Windows => [];

        /// <summary>
        /// Bind throws because no window exists in tests; the two binders differ only in IsReal.
        /// </summary>
        public IStealthWindow Bind(Func<nint> handleProvider, string tag) => throw new NotSupportedException();
    }

    internal sealed class RealBinder : IStealthBinder, IStealthManager
    {
        public bool IsReal => true;

        public IStealthManager Manager => this;

        public IReadOnlyList<IStealthWindow> Windows => [];

        public IStealthWindow Bind(Func<nint> handleProvider, string tag) => throw new NotSupportedException();
    }
}
