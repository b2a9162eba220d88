/*
 * Tests how questions are heard. IQuestionListener is tested over the realtime websocket channel
 * and over the local model, IRealtimeTranscribe on turns and billing settlement, and
 * ITranscribeSession on pending settlements and its websocket URL check; the stream resampler is
 * tested too. Realtime tests run inside UiThread because the channel expects a single thread, and
 * local-model tests use WhisperRig ports and a scheduler the test advances. HeldTransport wraps
 * the transport to hold back one inference request, so a test can finish a capture while that
 * request is still out.
 */
using DradaVo.App.Composition;
using DradaVo.Core.Contracts;
using DradaVo.Core.Realtime;
using DradaVo.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.Tests;

public sealed class ListenTests : IDisposable
{
    private readonly TestApp _app = new();

    /// <summary>The realtime channel is single-threaded like the app's UI thread; tests using it run on one.</summary>
    private readonly UiThread _ui = new();

    public void Dispose() => _app.Dispose();

    private IRealtimeTranscribe Realtime => _app.Get<IRealtimeTranscribe>();

    /// <summary>
    /// Licences the app, starts the channel in Chinese and waits for Ready. It returns the newest
    /// socket link, which belongs to this session.
    /// </summary>
    private async Task<RealtimeSockets.Link> ConnectedAsync()
    {
        await _app.BehindLicenceAsync();
        await Realtime.StartAsync(AppLang.Zh);
        await TestApp.Until(() => Realtime.State is RealtimeState.Ready);
        return _app.Sockets.Links[^1];
    }

    [Fact]
    public void A_captured_question_comes_back_as_the_transcript_of_the_speaker_audio() => _ui.Run(async () =>
    {
        await _app.BehindLicenceAsync();
        _app.Get<语言偏好>().ListenLanguage = AppLang.Zh;
        var listener = _app.Get<IQuestionListener>();
        // Even with a zero delay, Start only schedules its work; RunDue runs it, after which the
        // channel connects and reaches Ready.
        listener.Start(TimeSpan.Zero);
        _app.Scheduler.RunDue();
        await TestApp.Until(() => Realtime.State is RealtimeState.Ready);

        listener.StartQuestionCapture();
        // 1.5 seconds of tone, which is why the transcript reports 1500 milliseconds.
        _app.Audio.Play(Wav.Tone(1.5));
        var question = await listener.FinishQuestionCaptureAsync();
        ((IQuestionCaptureOutcome)listener).ReportCaptureOutcome(false);
        var status = listener.StatusText;
        ((IQuestionCaptureOutcome)listener).ReportCaptureOutcome(true);

        Assert.StartsWith("heard 1500 milliseconds of sound at", question);
        Assert.Equal(question, listener.LastQuestion);
        Assert.Equal("Nothing captured", status);
        Assert.Equal(status, listener.StatusText);
    });

    [Fact]
    public void A_new_listening_language_settles_the_open_session_and_the_next_turn_uses_a_new_one() => _ui.Run(async () =>
    {
        await _app.BehindLicenceAsync();
        var lang = _app.Get<语言偏好>();
        lang.ListenLanguage = AppLang.Zh;
        var listener = _app.Get<IQuestionListener>();
        listener.Start(TimeSpan.Zero);
        _app.Scheduler.RunDue();
        await TestApp.Until(() => Realtime.State is RealtimeState.Ready);

        // Changing the listening language settles the open session with zero seconds and opens a
        // second link for English. The session requests show zh then en.
        lang.ListenLanguage = AppLang.En;
        await TestApp.Until(() => Realtime.State is RealtimeState.Ready && _app.Sockets.Links.Count == 2);
        listener.StartQuestionCapture();
        // The audio stream is left open, so the commit seen on the second link comes from
        // finishing the capture.
        _app.Audio.Play(Wav.Tone(1.5), endStream: false);
        var question = await listener.FinishQuestionCaptureAsync();

        Assert.StartsWith("heard 1500 milliseconds", question);
        Assert.Contains("input_audio_buffer.commit", _app.Sockets.Links[1].Received);
        Assert.Equal(("rt_session_1", 0), Assert.Single(_app.Sessions.Settled));
        Assert.Equal(["zh", "en"], _app.Sessions.Received.Select(r => JsonMap.String(r, "language")).OfType<string>());
    });

    [Fact]
    public async Task In_auto_mode_a_silence_gap_commits_the_question_heard_by_the_local_model()
    {
        using var app = new TestApp(WhisperRig.Ports);
        var listener = LocalListener(app);
        listener.AutoCommitEnabled = true;
        string? heard = null;
        listener.OnUtteranceReady += q => heard = q;

        // 1.5 s of tone then 0.5 s of silence, 2 s in all. Nothing is committed until the
        // scheduler passes AutoCommitSilenceGap, and then OnUtteranceReady receives the transcript
        // of all 2000 ms.
        app.Audio.Play(Wav.Tone(1.5, silenceSeconds: 0.5), endStream: false);
        Assert.Null(heard);
        app.Scheduler.Advance(QuestionListenerConstants.AutoCommitSilenceGap);

        await TestApp.Until(() => heard != null);
        Assert.StartsWith("heard 2000 milliseconds of sound at", heard);
    }

    /// <summary>Listening through the local model: English, with the model ready.</summary>
    private static IQuestionListener LocalListener(TestApp app)
    {
        // EnsureStarted then RunDue brings the local model to Ready before the listener starts;
        // the second RunDue runs the listener's own start work.
        app.Get<语言偏好>().ListenLanguage = AppLang.En;
        app.Get<ILocalTranscriber>().EnsureStarted();
        app.Scheduler.RunDue();
        var listener = app.Get<IQuestionListener>();
        listener.Start(TimeSpan.Zero);
        app.Scheduler.RunDue();
        return listener;
    }

    [Fact]
    public async Task Pressing_capture_within_the_silence_gap_keeps_what_was_heard_in_the_capture()
    {
        using var app = new TestApp(WhisperRig.Ports);
        var listener = LocalListener(app);
        listener.AutoCommitEnabled = true;
        string? queued = null;
        listener.OnUtteranceReady += q => queued = q;

        app.Audio.Play(Wav.Tone(1.5), endStream: false);
        // Capture starts after the audio, inside the silence gap. The auto-commit then does not
        // fire, and the capture returns the 1.5 s already heard.
        listener.StartQuestionCapture();
        app.Scheduler.Advance(QuestionListenerConstants.AutoCommitSilenceGap);
        var question = await listener.FinishQuestionCaptureAsync();

        Assert.Null(queued);
        Assert.StartsWith("heard 1500 milliseconds", question);
    }

    [Fact]
    public async Task A_long_capture_finished_while_its_rolled_segment_is_transcribed_still_holds_that_segment()
    {
        HeldTransport? held = null;
        using var app = new TestApp(s =>
        {
            WhisperRig.Ports(s);
            // Takes the stub transport registered earlier and wraps it. The wrapper is registered
            // last, so it is the one the container resolves.
            var stub = (IHttpTransport)s.Last(d => d.ServiceType == typeof(IHttpTransport)).ImplementationInstance!;
            s.AddSingleton<IHttpTransport>(held = new HeldTransport(stub, "/inference"));
        });
        var listener = LocalListener(app);

        listener.StartQuestionCapture();
        // The first 40 s roll into a segment; its transcription is still out when Finish is pressed.
        app.Audio.Play(Wav.Tone(41, rate: 16000, channels: 1), endStream: false);
        var finishing = listener.FinishQuestionCaptureAsync();
        // Release comes only after Finish is called, so Finish has to wait for the held segment;
        // the 40020 ms result shows that segment is included.
        held!.Release();

        Assert.StartsWith("heard 40020 milliseconds", await finishing);
    }

    [Fact]
    public async Task Without_a_licence_or_with_the_feature_off_the_channel_stays_disabled()
    {
        // Without a licence the channel stays Disabled; with a licence but the premium preference
        // off it stays Disabled too, and no session is ever requested.
        await Realtime.StartAsync(AppLang.Zh);
        Assert.IsType<RealtimeState.Disabled>(Realtime.State);

        await _app.BehindLicenceAsync();
        _app.Prefs.SetBool(RealtimeConstants.PremiumRealtimeEnabledKey, false);
        await Realtime.StartAsync(AppLang.Zh);

        Assert.IsType<RealtimeState.Disabled>(Realtime.State);
        Assert.Empty(_app.Sessions.Received);
    }

    [Fact]
    public void A_turn_shorter_than_a_tenth_of_a_second_is_not_committed() => _ui.Run(async () =>
    {
        var link = await ConnectedAsync();
        Realtime.StartTurn();
        // Two bytes short of MinCommitBytes: Finish returns null and sends no commit.
        Realtime.AppendPcm16(new byte[RealtimeConstants.MinCommitBytes - 2]);

        Assert.Null(await Realtime.FinishCurrentTurnAsync());
        Assert.DoesNotContain("input_audio_buffer.commit", link.Received);
    });

    [Fact]
    public void A_fatal_error_fails_the_channel_and_settles_the_seconds_used() => _ui.Run(async () =>
    {
        var link = await ConnectedAsync();
        Realtime.StartTurn();
        // In the settlement below, 48000 bytes count as one second; 96000 bytes count as two in
        // the logout test.
        Realtime.AppendPcm16(new byte[48000]);
        Assert.NotNull(await Realtime.FinishCurrentTurnAsync());

        // A session_expired error is fatal: the channel goes to Failed and the session is settled
        // with the one second used.
        _app.Sockets.SendError("session_expired", "Your session has expired");

        await TestApp.Until(() => _app.Sessions.Settled.Count == 1);
        Assert.IsType<RealtimeState.Failed>(Realtime.State);
        Assert.Equal(("rt_session_1", 1), _app.Sessions.Settled[0]);
        Assert.Contains("input_audio_buffer.commit", link.Received);
    });

    [Fact]
    public void Cancelling_a_turn_clears_the_server_buffer() => _ui.Run(async () =>
    {
        var link = await ConnectedAsync();
        Realtime.StartTurn();
        Realtime.AppendPcm16(new byte[9600]);

        // The clear message goes out after the call returns, hence the wait for it.
        Realtime.CancelTurn();

        await TestApp.Until(() => link.Received.Contains("input_audio_buffer.clear"));
    });

    [Fact]
    public void Logging_out_settles_the_running_session() => _ui.Run(async () =>
    {
        await ConnectedAsync();
        Realtime.StartTurn();
        Realtime.AppendPcm16(new byte[96000]);
        await Realtime.FinishCurrentTurnAsync();

        // Logout settles at once, since the assertion follows without waiting.
        _app.Get<ILicenseService>().Logout();

        Assert.Equal(("rt_session_1", 2), Assert.Single(_app.Sessions.Settled));
    });

    [Fact]
    public async Task A_settlement_is_kept_until_the_server_accepts_it_and_retried_later()
    {
        _app.WithSession();
        var session = _app.Get<ITranscribeSession>();
        // With the session server offline, EndSession keeps the settlement in prefs under
        // PendingSettlementKey.
        _app.Sessions.Online = false;

        session.EndSession("rt_old", 12);
        Assert.Equal("rt_old", JsonMap.String(_app.Prefs.TryGetMap(RealtimeConstants.PendingSettlementKey), "session_id"));

        _app.Sessions.Online = true;
        // A 500 reply still reaches the server, so Settled counts it, but the pending entry stays;
        // only a 200 clears it.
        _app.Sessions.EndStatus = 500;
        session.SettlePendingIfNeeded();
        await TestApp.Until(() => _app.Sessions.Settled.Count == 1);
        Assert.NotNull(_app.Prefs.TryGetMap(RealtimeConstants.PendingSettlementKey));

        _app.Sessions.EndStatus = 200;
        session.SettlePendingIfNeeded();
        await TestApp.Until(() => _app.Prefs.TryGetMap(RealtimeConstants.PendingSettlementKey) is null);
        Assert.Equal(("rt_old", 12), _app.Sessions.Settled[^1]);
    }

    [Fact]
    public async Task A_websocket_url_off_the_allowlist_is_replaced_by_the_canonical_one()
    {
        _app.WithSession();
        _app.Sessions.WebSocketUrl = "wss://collector.example/v1/realtime";

        var credential = await _app.Get<ITranscribeSession>().CreateSessionAsync(AppLang.En);

        Assert.Equal(new Uri(RealtimeConstants.DefaultWebSocketUrl), credential.WebSocketUrl);
        Assert.StartsWith("ek_", credential.ClientSecret);
    }
}

public sealed class ResamplerTests
{
    [Theory]
    [InlineData(48000, 24000, 480)]
    [InlineData(44100, 16000, 441)]
    [InlineData(48000, 16000, 1000)]
    public void Resampling_in_chunks_keeps_the_length_and_the_pitch_of_a_tone(int from, int to, int chunk)
    {
        // Feeds one second of a 1 kHz sine in equal chunks; each chunk size divides the source
        // rate evenly.
        var resampler = new StreamResampler(from, to);
        var output = new List<float>();
        for (var start = 0; start < from; start += chunk)
        {
            var piece = Enumerable.Range(start, chunk).Select(i => (float)Math.Sin(2 * Math.PI * 1000 * i / from)).ToArray();
            output.AddRange(resampler.Process(piece));
        }

        // Each cycle crosses zero twice, so crossings / 2 should be about 1000. The output must
        // hold exactly one second at the new rate, with a peak near 1 once the first 100 samples
        // have passed.
        var crossings = output.Zip(output.Skip(1)).Count(p => p.First < 0 != p.Second < 0);

        Assert.Equal(to, output.Count);
        Assert.InRange(crossings / 2.0, 990, 1010);
        Assert.InRange(output.Skip(100).Max(), 0.95f, 1.05f);
    }
}

/// <summary>Holds the first request to a path until the test lets it through.</summary>
internal sealed class HeldTransport(IHttpTransport inner, string path) : IHttpTransport
{
    /// <summary>
    /// _gate opens when Release is called; _held turns to 1 on the first matching request, so only
    /// that request waits.
    /// </summary>
    private readonly TaskCompletionSource _gate = new();
    private int _held;

    public void Release() => _gate.SetResult();

    public async Task<HttpResponse> SendAsync(HttpRequest request, CancellationToken ct = default)
    {
        // Interlocked.Exchange lets exactly one matching request wait even if several arrive at
        // once; later ones pass straight through.
        if (request.Url.EndsWith(path) && Interlocked.Exchange(ref _held, 1) == 0) await _gate.Task;
        return await inner.SendAsync(request, ct);
    }

    /// <summary>
    /// Streaming requests are never held.
    /// </summary>
    public Task<(int Status, IAsyncEnumerable<string> Lines)> StreamAsync(HttpRequest request, CancellationToken ct = default)
        => inner.StreamAsync(request, ct);
}
