using System;
using System.Collections.Generic;

namespace DradaVo.Core.Realtime;

/// <summary>
/// Central constants for the Realtime Transcribe service.
/// </summary>
public static class RealtimeConstants
{
    // ── Cloud API ─────────────────────────────────────────────────────────────

    /// <summary>Production LICENSE API origin. No trailing slash.</summary>
    public const string LicenseBaseUrl = "https://dradavo.example";

    /// <summary>Session creation path on the cloud API.</summary>
    public const string SessionPath = "/api/realtime-transcribe/session";

    /// <summary>Session teardown path on the cloud API.</summary>
    public const string EndPath = "/api/realtime-transcribe/end";

    /// <summary>Default upstream OpenAI Realtime WebSocket URL.</summary>
    public const string DefaultWebSocketUrl =
        "wss://api.openai.com/v1/realtime?intent=transcription";

    /// <summary>Upstream WebSocket host allowlist.</summary>
    public const string AllowedWebSocketHost = "api.openai.com";

    /// <summary>The session mode the client requests.</summary>
    public const string SessionMode = "premium_realtime";

    /// <summary>Fallback model if the cloud session response omits a model.</summary>
    public const string DefaultModel = "gpt-live-transcribe";

    // ── Local preference keys ─────────────────────────────────────────────────

    /// <summary>Prefix shared by the local preference keys.</summary>
    public const string PreferencePrefix = "com.dradavo.app.";

    /// <summary>Durable pending-settlement key.</summary>
    public const string PendingSettlementKey =
        PreferencePrefix + "pendingRealtimeSettlement";

    /// <summary>Rollback flag for premium realtime transcription.</summary>
    public const string PremiumRealtimeEnabledKey =
        PreferencePrefix + "premiumRealtimeTranscriptionEnabled";

    /// <summary>Default for <see cref="PremiumRealtimeEnabledKey"/> when absent.</summary>
    public const bool PremiumRealtimeEnabledDefault = true;

    // ── Tunables ──────────────────────────────────────────────────────────────

    /// <summary>Max wait in milliseconds for a server-final transcript.</summary>
    public const int DefaultWaitForFinalMs = 3000;

    /// <summary>Realtime audio sample rate (24 kHz).</summary>
    public const int RealtimeSampleRate = 24000;

    /// <summary>Pre-READY audio buffer cap in bytes (~20 s at 24 kHz mono Int16).</summary>
    public const int PendingAudioCapBytes = 960000;

    /// <summary>Minimum bytes (≈ 100 ms @ 24 kHz, Int16) for
    /// <c>input_audio_buffer.commit</c>.</summary>
    public const int MinCommitBytes = 4800;

    /// <summary>Bounded cap of retired server-final items.</summary>
    public const int RetiredItemsCap = 64;

    // ── Log lines ─────────────────────────────────────────────────────────────

    /// <summary>Log prefix used by realtime-related log calls.</summary>
    public const string LogModule = "[RealtimeTranscribe]";

    /// <summary>Realtime event types.</summary>
    public const string EvtSessionCreated = "session.created";
    /// <summary>
    /// Partial text for an item that is still being transcribed. It can arrive many times before
    /// the completed event for the same item.
    /// </summary>
    public const string EvtTranscriptionDelta = "conversation.item.input_audio_transcription.delta";
    /// <summary>
    /// Carries the server-final transcript for one item. DefaultWaitForFinalMs bounds how long to
    /// wait for it, and RetiredItemsCap bounds how many finished items are kept.
    /// </summary>
    public const string EvtTranscriptionCompleted = "conversation.item.input_audio_transcription.completed";
    /// <summary>
    /// A failure scoped to one item's transcription. It is distinct from the top-level error event
    /// below.
    /// </summary>
    public const string EvtTranscriptionFailed = "conversation.item.input_audio_transcription.failed";
    /// <summary>
    /// Server acknowledgement of input_audio_buffer.commit. A commit needs at least MinCommitBytes
    /// of audio: 24000 samples/s × 2 bytes × 0.1 s = 4800 bytes, so about 100 ms of mono Int16.
    /// </summary>
    public const string EvtBufferCommitted = "input_audio_buffer.committed";
    /// <summary>
    /// Generic stream error. The fatal code and message-fragment lists below hold values of the
    /// kind this event reports. These strings are OpenAI Realtime event type names, so their values
    /// must stay exactly as the server sends them.
    /// </summary>
    public const string EvtError = "error";

    // ── Timeouts ──────────────────────────────────────────────────────────────

    /// <summary>POST /session request timeout.</summary>
    public static readonly TimeSpan CreateSessionTimeout = TimeSpan.FromSeconds(12);

    /// <summary>POST /end request timeout.</summary>
    public static readonly TimeSpan EndSessionTimeout = TimeSpan.FromSeconds(6);

    /// <summary>WebSocket READY wait.</summary>
    public static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(8);

    /// <summary>Settlement deadline for normal exit.</summary>
    public static readonly TimeSpan SettleTimeoutNormalExit = TimeSpan.FromSeconds(2);

    /// <summary>Settlement deadline for force quit.</summary>
    public static readonly TimeSpan SettleTimeoutForceQuit = TimeSpan.FromMilliseconds(500);

    /// <summary>Settlement deadline for logout.</summary>
    public static readonly TimeSpan SettleTimeoutLogout = TimeSpan.FromMilliseconds(800);

    /// <summary>Fatal session codes.</summary>
    public static readonly IReadOnlyList<string> SessionFatalCodes = new[]
    {
        "invalid_api_key",
        "session_expired",
        "insufficient_quota",
        "rate_limit_exceeded",
        "invalid_request_error",
    };

    /// <summary>Fatal session message fragments.</summary>
    public static readonly IReadOnlyList<string> SessionFatalMessageFragments = new[]
    {
        "invalid realtime token",
        "invalid api key",
        "session expired",
        "session has expired",
        "quota",
    };
}
