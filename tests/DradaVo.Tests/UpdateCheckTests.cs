/*
 * Drives 更新检查器 against a stub manifest server, with the app version fixed at 5.01, a hand-moved
 * clock and a preference file in a fresh folder. Each test reads the check's conclusion and what
 * it left in the preferences.
 */
using DradaVo.App.Composition;
using DradaVo.Stubs;

namespace DradaVo.Tests;

public sealed class UpdateCheckTests
{
    private const string Url = "https://updates.example/manifest.json";
    private readonly ManualClock _clock = new();
    private readonly 偏好文件 _prefs = new(TempDir.Create());

    private 更新检查器 Checker(StubTransport http, string? url = Url)
        => new(http, _clock, _prefs, new FixedAppInfo("5.01"), url);

    [Theory]
    [InlineData("5.2", 更新结论.有新版本)]
    [InlineData("5.01.0", 更新结论.已是最新)]
    public async Task A_fetched_manifest_is_compared_with_this_version_and_the_check_time_kept(string online, 更新结论 expected)
    {
        // 5.2 is newer than 5.01 and 5.01.0 counts as equal to it; the numeric build 7 is read
        // back as the string 7.
        var http = new StubTransport(new ManifestServer(Url, $$"""{"version":"{{online}}","build":7,"download_url":"https://dl.example/x.exe","mandatory":true}"""));

        var result = await Checker(http).检查一次Async(交互: false);

        Assert.Equal(expected, result.结论);
        Assert.Equal("7", result.清单!.Build);
        Assert.Equal(_clock.UtcNow.ToUnixTimeSeconds(), _prefs.TryGetDouble(更新检查器.上次检查时间键));
        Assert.Equal(更新按钮组.只有前往下载, 更新弹框决策.按钮(result.清单, 交互: false));
        Assert.Equal("https://dl.example/x.exe", 更新弹框决策.去哪下载(result.清单));
    }

    [Theory]
    [InlineData(500, """{"version":"9.0"}""")]
    [InlineData(200, "{not json")]
    [InlineData(200, """{"build":9}""")]
    public async Task A_failed_fetch_is_admitted_and_leaves_the_check_time_alone(int status, string body)
    {
        var http = new StubTransport(new ManifestServer(Url, body, status));

        var result = await Checker(http).检查一次Async(交互: true);

        Assert.Equal(更新结论.拉取失败, result.结论);
        // A 500, a body that is not JSON and a manifest without a version all give 拉取失败, and no
        // check time is stored.
        Assert.Null(_prefs.TryGetDouble(更新检查器.上次检查时间键));
    }

    [Fact]
    public async Task Without_a_manifest_url_nothing_is_sent_and_no_timer_is_set()
    {
        var http = new StubTransport();
        // A URL of only spaces counts as missing.
        var checker = Checker(http, url: "  ");

        var result = await checker.检查一次Async(交互: true);
        using var timer = new 定时更新(new 线程池调度器(), checker, _ => { });

        Assert.Equal(更新结论.未配置, result.结论);
        Assert.Empty(http.Requests);
        Assert.False(timer.挂上了);
    }
}
