/*
 * Tests the licence service, the gateway key cache and payload sealing against the app's stub
 * licence and gateway servers, with a manual clock and scheduler driving time. The licence tests
 * cover a refused activation, validation without a session, how heartbeat refusals are counted,
 * force-quit, the offline grace period and expiry classification. The gateway tests cover key
 * caching, background renewal, expiry and the global-key mode. The crypto test round-trips a map
 * and checks that altered or non-base64 text does not open.
 */
using DradaVo.Core.Contracts;
using DradaVo.Core.License;

namespace DradaVo.Tests;

public sealed class LicenseTests : IDisposable
{
    private readonly TestApp _app = new();

    public void Dispose() => _app.Dispose();

    private ILicenseService License => _app.Get<ILicenseService>();

    [Fact]
    public async Task A_refused_activation_throws_keeps_its_text_in_both_languages_and_sends_the_trimmed_code()
    {
        _app.Prefs.SetString(LicenseConstants.PrefUiLanguage, "en");

        // The spaces and newline around the code are trimmed before it is sent; the stub server
        // refuses the code, which gives RemoteRejection.
        var ex = await Assert.ThrowsAsync<LicenseException>(() => License.ActivateAsync("  GI-AAAA-BBBB-CCCC \n"));

        Assert.Equal(LicenseErrorKind.RemoteRejection, ex.Kind);
        Assert.Equal("GI-AAAA-BBBB-CCCC", JsonMap.String(Assert.Single(_app.LicenseServer.Received), "code"));
        Assert.Equal("Licence key not found", License.LastError);
        // LastError follows the English UI preference, while LicenseErrorText.Describe renders the
        // same exception in the other language when asked.
        Assert.Equal("卡密不存在", LicenseErrorText.Describe(ex, isEnglish: false));
        Assert.False(License.IsLicensed);
        Assert.False(License.HasSession);
    }

    [Fact]
    public async Task Without_a_session_or_a_saved_code_validation_fails_without_asking_the_server()
    {
        // With no session and no saved code, validation returns false without sending anything.
        Assert.False(await License.ValidateSessionAsync());
        Assert.Empty(_app.Http.Requests);
    }

    [Fact]
    public void One_refused_heartbeat_keeps_the_session_and_the_second_logs_out()
    {
        _app.WithSession();
        var expired = 0;
        License.LicenseExpired += () => expired++;

        // The heartbeat beats at once when started. The first refusal keeps the session; the beat
        // one interval later is the second refusal, which logs out, raises LicenseExpired once and
        // stops the heartbeat.
        License.StartHeartbeat();
        Assert.True(License.HasSession);
        Assert.Equal(0, expired);

        _app.Scheduler.Advance(LicenseConstants.HeartbeatInterval);
        Assert.False(License.HasSession);
        Assert.Equal(1, expired);
        Assert.False(License.IsHeartbeatRunning);
    }

    [Fact]
    public void A_force_quit_detail_ends_the_session_and_asks_the_app_to_quit()
    {
        _app.WithSession();
        // A 403 whose detail begins with FORCE_QUIT: ends the session on the very first beat, with
        // no allowance for one refusal.
        _app.LicenseServer.HeartbeatRefusal = (403, "FORCE_QUIT:管理员已下线此设备");
        var quit = 0;
        License.LicenseForceQuit += () => quit++;

        License.StartHeartbeat();

        Assert.Equal(1, quit);
        Assert.False(License.HasSession);
    }

    [Fact]
    public async Task Offline_the_session_is_kept_within_the_grace_and_locked_past_it()
    {
        _app.WithSession().Prefs.SetString(LicenseConstants.PrefUiLanguage, "zh");
        _app.LicenseServer.Online = false;
        var expired = 0;
        License.LicenseExpired += () => expired++;

        // Offline, validation still returns true and records a network-failure message, so the
        // session survives.
        Assert.True(await License.ValidateSessionAsync());
        Assert.StartsWith("网络连接失败: ", License.LastError);
        License.StartHeartbeat(immediate: false);
        // One minute short of OfflineGrace the app stays licensed; two more minutes cross the
        // grace, which locks it and raises LicenseExpired once.
        _app.Scheduler.Advance(LicenseConstants.OfflineGrace - TimeSpan.FromMinutes(1));
        Assert.True(License.IsLicensed);

        _app.Scheduler.Advance(TimeSpan.FromMinutes(2));
        Assert.False(License.IsLicensed);
        Assert.Equal(1, expired);
    }

    [Fact]
    public void A_past_expiry_counts_as_expired_and_a_blank_one_as_permanent()
    {
        // Now is midnight. An expiry one second earlier is Expired. One two hours and half a
        // second later still counts as 1 day, so a partial day counts in full. A blank string is
        // Permanent, and without activation the date is ignored.
        var now = new DateTimeOffset(2026, 12, 14, 0, 0, 0, TimeSpan.Zero);

        Assert.Equal(LicenseExpiry.LicenseExpiryKind.Expired, LicenseExpiry.StatusOf(true, "2026-12-13T23:59:59Z", now).Kind);
        Assert.Equal(1, LicenseExpiry.StatusOf(true, "2026-12-14T02:00:00.5Z", now).Days);
        Assert.Equal(LicenseExpiry.LicenseExpiryKind.Permanent, LicenseExpiry.StatusOf(true, " ", now).Kind);
        Assert.Equal(LicenseExpiry.LicenseExpiryKind.NotActivated, LicenseExpiry.StatusOf(false, "2030-01-01T00:00:00Z", now).Kind);
    }
}

public sealed class GatewayTokenTests : IDisposable
{
    private readonly TestApp _app = new TestApp().WithSession();

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task A_key_is_cached_until_refresh_then_served_while_renewed_in_the_background()
    {
        var gateway = (GatewayTokenService)_app.Get<IGatewayTokenService>();

        // The first call fetches a key and the second is served from the cache, so only one
        // request is sent.
        var first = await gateway.CurrentKeyAsync();
        Assert.Equal(first, await gateway.CurrentKeyAsync());
        Assert.Single(_app.Http.Requests);

        // Past RefreshAfter the old key is still returned at once while a renewal runs;
        // PendingBackgroundRefresh lets the test wait for it before reading the new key.
        _app.Clock.Advance(_app.Gateway.RefreshAfter + TimeSpan.FromMinutes(1));
        Assert.Equal(first, await gateway.CurrentKeyAsync());
        await gateway.PendingBackgroundRefresh;
        var second = await gateway.CurrentKeyAsync();

        Assert.NotNull(first);
        Assert.NotEqual(first, second);
        Assert.Contains(second!, _app.Gateway.IssuedKeys);
        // ForceRefreshAsync given the current key returns null and leaves that key cached.
        Assert.Null(await gateway.ForceRefreshAsync(second));
        Assert.Equal(second, await gateway.CurrentKeyAsync());
    }

    [Fact]
    public async Task A_key_past_its_expiry_is_never_served_and_no_token_means_no_key()
    {
        var gateway = _app.Get<IGatewayTokenService>();
        var first = await gateway.CurrentKeyAsync();
        // Past Lifetime the cached key has expired, and with the session removed no new key can be
        // fetched, so the result is null.
        _app.Clock.Advance(_app.Gateway.Lifetime + TimeSpan.FromMinutes(1));
        _app.Secure.Delete(SecureKey.LicenseSession);

        Assert.NotNull(first);
        Assert.Null(await gateway.CurrentKeyAsync());
    }

    [Fact]
    public async Task With_the_gateway_off_the_global_key_is_used_and_nothing_is_fetched()
    {
        // With the gateway preference off, the global key from secure storage is returned. Forcing
        // a refresh yields null, and nothing is requested.
        _app.Prefs.SetBool(LicenseConstants.PrefGatewayTokenEnabled, false);
        _app.Secure.Write(SecureKey.GlobalApiKey, "global-key");
        var gateway = _app.Get<IGatewayTokenService>();

        Assert.Equal("global-key", await gateway.CurrentKeyAsync());
        Assert.Null(await gateway.ForceRefreshAsync("global-key"));
        Assert.Empty(_app.Http.Requests);
    }
}

public sealed class WireCryptoTests
{
    [Fact]
    public void A_sealed_payload_opens_to_the_same_map_and_a_tampered_one_does_not_open()
    {
        var payload = new Dictionary<string, object?> { ["token"] = "t", ["n"] = 42, ["ok"] = true, ["inner"] = new Dictionary<string, object?> { ["value"] = "秘" } };

        // Encrypt seals the map as base64 text in which the plain key names do not appear. Numbers
        // come back as double, and nested maps survive.
        var sealedText = WireCrypto.Encrypt(payload)!;
        var opened = ((IWireCrypto)new WireCrypto()).Decrypt(sealedText);
        var bytes = Convert.FromBase64String(sealedText);
        // Flipping one bit of the last byte is enough to make Decrypt return null, as text that is
        // not base64 does.
        bytes[^1] ^= 1;

        Assert.Equal("t", JsonMap.String(opened, "token"));
        Assert.Equal(42d, JsonMap.Number(opened, "n"));
        Assert.Equal(true, opened!["ok"]);
        Assert.Equal("秘", JsonMap.String(JsonMap.Map(opened, "inner"), "value"));
        Assert.DoesNotContain("token", sealedText);
        Assert.Null(WireCrypto.Decrypt(Convert.ToBase64String(bytes)));
        Assert.Null(WireCrypto.Decrypt("not base64 at all"));
    }
}
