/*
 * Streams microphone PCM over a realtime transcription WebSocket and turns each speech turn into a
 * transcript. StartAsync gets a session credential from the session service, opens the socket,
 * starts the receive loop and arms a ready timeout. Audio that arrives while connecting is
 * buffered and flushed when the session-created event comes in. Each turn gets an epoch number,
 * and server item ids are tied to epochs through a FIFO of unacknowledged commit and clear frames,
 * so late events from older turns stay out of LiveTranscript and FinalTranscript.
 * FinishCurrentTurnAsync commits the audio, waits for the final text or a deadline, and returns
 * text or null so the caller can fall back to local recognition. Stop and Fail close the link and
 * settle billing once through EndSession.
 */
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.Realtime;

// OpenAI「纯转写」Realtime 通道。
public sealed class RealtimeTranscribeService : IRealtimeTranscribe, INotifyPropertyChanged, ISessionSettlement, IDisposable
{
    /// <summary>
    /// Reused state instances; the State setter raises PropertyChanged only when Equals reports a
    /// change.
    /// </summary>
    private static readonly RealtimeState Disabled = new RealtimeState.Disabled();
    private static readonly RealtimeState Connecting = new RealtimeState.Connecting();
    private static readonly RealtimeState Ready = new RealtimeState.Ready();

    /// <summary>
    /// Server acknowledgement of an input_audio_buffer.clear frame, matched in Handle next to the
    /// RealtimeConstants event names.
    /// </summary>
    private const string EvtBufferCleared = "input_audio_buffer.cleared";

    /// <summary>
    /// Makes Dispose run Stop only once.
    /// </summary>
    private bool _disposed;

    private readonly ITranscribeSession _session;
    private readonly IWebSocketFactory _sockets;
    private readonly IClock _clock;
    private readonly IScheduler _scheduler;
    private readonly ILicenseQuery _license;
    private readonly IPreferences _preferences;
    private readonly ILogSink _log;

    // 一次只有一个 Realtime 会话
    private IWebSocketLink? _socket;
    /// <summary>
    /// Cancelled by TeardownSocket to end the receive loop of the link being dropped.
    /// </summary>
    private CancellationTokenSource? _receiveCts;
    /// <summary>
    /// In-flight start, so concurrent StartAsync callers await one connection attempt instead of
    /// opening two.
    /// </summary>
    private Task? _startTask;
    private IDisposable? _readyTimeout;
    /// <summary>
    /// Held from session creation until settled; SettleAndForget and SettleBlocking both null it
    /// before EndSession, so a session is ended at most once through them.
    /// </summary>
    private RealtimeCredential? _credential;
    /// <summary>
    /// Bumped by every TeardownSocket; PerformStartAsync compares its snapshot after awaiting the
    /// credential to learn whether a stop or failure happened meanwhile.
    /// </summary>
    private int _connectionGeneration;

    private RealtimeState _state = Disabled;
    private string _liveTranscript = "";
    private string _finalTranscript = "";

    // epoch + clear 屏障
    private bool _acceptingAudio;
    /// <summary>
    /// Turn counter; any item whose owner epoch differs from this value cannot change the public
    /// transcripts.
    /// </summary>
    private int _turnEpoch;
    /// <summary>
    /// Item id bound to the current epoch, or null until one is bound.
    /// </summary>
    private string? _currentItemId;
    /// <summary>
    /// FIFO of item ids kept for lookup; past RetiredItemsCap the oldest is evicted and its data
    /// purged from every item map.
    /// </summary>
    private readonly List<string> _retiredItems = new();
    /// <summary>
    /// Item id to owning epoch; OwnerOf checks it first.
    /// </summary>
    private readonly Dictionary<string, int> _epochByItem = new(StringComparer.Ordinal);
    /// <summary>
    /// Items whose binding was confirmed by a committed or completed event or by claiming a queued
    /// commit; Bind will not displace them.
    /// </summary>
    private readonly HashSet<string> _ackedItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Sequence number given to each queued commit or clear, compared with _provisionalSeq in
    /// HandleCleared.
    /// </summary>
    private int _ackSeq;
    /// <summary>
    /// Commit and clear frames sent but not yet acknowledged, in send order.
    /// </summary>
    private readonly List<PendingAck> _pendingAcks = new();
    /// <summary>
    /// Item bound to the current turn by guess, when no queued commit could claim it;
    /// _provisionalSeq is _ackSeq at that moment.
    /// </summary>
    private string? _provisionalItem;
    private int _provisionalSeq;
    /// <summary>
    /// True after audio is appended and false after a commit or clear, so BeginNewTurn knows
    /// whether leftover audio sits in the server buffer.
    /// </summary>
    private bool _serverBufferDirty;
    /// <summary>
    /// True between a clear and the next appended audio; an unknown item arriving in this window is
    /// retired.
    /// </summary>
    private bool _noAudioSinceClear;
    /// <summary>
    /// Concatenated transcription deltas per item.
    /// </summary>
    private readonly Dictionary<string, string> _buckets = new(StringComparer.Ordinal);
    /// <summary>
    /// Completed transcript per item, stored even for items of older turns.
    /// </summary>
    private readonly Dictionary<string, string> _finalByItem = new(StringComparer.Ordinal);
    /// <summary>
    /// Epoch to item id, used by FinishCurrentTurnAsync to find the text of its turn.
    /// </summary>
    private readonly Dictionary<int, string> _itemByEpoch = new();

    // 终稿等待器
    private TaskCompletionSource<bool>? _finalWaiter;
    /// <summary>
    /// Epoch the waiter belongs to, so a deadline timer from an earlier wait does nothing.
    /// </summary>
    private int? _finalWaiterEpoch;
    private IDisposable? _finalDeadline;

    // 启动期缓冲，攒到 ready 才发
    private readonly List<byte[]> _pendingAudio = new();
    /// <summary>
    /// Running byte total of _pendingAudio, checked against PendingAudioCapBytes.
    /// </summary>
    private int _pendingAudioBytes;

    // 计费/诊断
    private int _turnAudioBytes;
    /// <summary>
    /// Set when buffered audio had to be dropped, which makes FinishCurrentTurnAsync return null.
    /// </summary>
    private bool _turnTruncated;
    /// <summary>
    /// Sum of rounded-up usage seconds from completed events, passed to EndSession.
    /// </summary>
    private int _billedSeconds;
    private DateTimeOffset _connectStartedAt;

    /// <summary>
    /// Turn start times for log timings only; pruned in BeginNewTurn.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> _turnStartedAt = new();
    /// <summary>
    /// Item ids already logged as rejected.
    /// </summary>
    private readonly HashSet<string> _rejectLogged = new(StringComparer.Ordinal);

    // 发送队列：保证 append/commit/clear 按序发出
    private readonly Queue<QueuedFrame> _sendQueue = new();
    /// <summary>
    /// True while PumpSendQueueAsync runs, so Enqueue starts only one pump.
    /// </summary>
    private bool _pumping;
    /// <summary>
    /// One waiter shared by all DrainSendQueueAsync callers until the pump finishes or the queue is
    /// cleared.
    /// </summary>
    private TaskCompletionSource<bool>? _drainWaiter;

    public RealtimeTranscribeService(
        ITranscribeSession session, IWebSocketFactory sockets,
        IClock clock, IScheduler scheduler, ILicenseQuery license,
        IPreferences preferences, ILogSink log)
    {
        _session = session; _sockets = sockets; _clock = clock;
        _scheduler = scheduler; _license = license;
        _preferences = preferences; _log = log;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public RealtimeState State { get => _state; private set { if (!_state.Equals(value)) { _state = value; Raise(nameof(State)); } } }
    public string LiveTranscript { get => _liveTranscript; private set { if (_liveTranscript != value) { _liveTranscript = value; Raise(nameof(LiveTranscript)); } } }
    public string FinalTranscript { get => _finalTranscript; private set { if (_finalTranscript != value) { _finalTranscript = value; Raise(nameof(FinalTranscript)); } } }

    private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>
    /// Read on every use, so a preference change takes effect at the next start, turn or connect
    /// step; unset falls back to the default.
    /// </summary>
    private bool PremiumEnabled => _preferences.TryGetBool(RealtimeConstants.PremiumRealtimeEnabledKey) ?? RealtimeConstants.PremiumRealtimeEnabledDefault;

    public void Dispose()
    {
        if (_disposed) { return; }
        _disposed = true;
        Stop();
    }

    /// <summary>
    /// Leaves State Disabled when the preference is off or the app is unlicensed, and returns at
    /// once if a socket already exists.
    /// </summary>
    public async Task StartAsync(AppLang language)
    {
        if (!PremiumEnabled || !_license.IsLicensed) { State = Disabled; return; }
        if (_socket is not null) { return; }
        var pending = _startTask;
        // A second caller awaits the running start instead of opening another connection.
        if (pending is not null) { await pending; return; }
        var start = PerformStartAsync(language);
        _startTask = start;
        // _startTask is cleared even if the start throws, so a later call can retry.
        try { await start; }
        finally { _startTask = null; }
    }

    private async Task PerformStartAsync(AppLang language)
    {
        State = Connecting;
        _connectStartedAt = _clock.UtcNow;
        // Snapshot taken before the await; TeardownSocket changes it.
        int generation = _connectionGeneration;

        RealtimeCredential credential;
        try
        {
            credential = await _session.CreateSessionAsync(language);
            _log.Write($"[RealtimeTranscribe] session {ShortId(credential.SessionId)} in {Elapsed(_connectStartedAt)}s");
        }
        catch (Exception ex)
        {
            // Bumps the generation and clears connection state before reporting Failed.
            TeardownSocket();
            State = new RealtimeState.Failed(ex.Message);
            _log.Write($"[RealtimeTranscribe] session failed: {ex.Message}");
            return;
        }

        // 建链期间生命周期已取消或切换：结算掉这个会话
        if (generation != _connectionGeneration)
        {
            _session.EndSession(credential.SessionId, 0, null);
            _log.Write($"[RealtimeTranscribe] start superseded, settled {ShortId(credential.SessionId)}");
            return;
        }
        // Preference switched off during the await: end the session unused.
        if (!PremiumEnabled)
        {
            _session.EndSession(credential.SessionId, 0, null);
            State = Disabled;
            return;
        }

        _credential = credential;
        // Billing starts fresh for each credential.
        _billedSeconds = 0;
        var headers = new Dictionary<string, string> { ["Authorization"] = $"Bearer {credential.ClientSecret}" };

        var link = _sockets.Open(credential.WebSocketUrl, headers);
        _socket = link;
        var cts = new CancellationTokenSource();
        _receiveCts = cts;
        // Not awaited; the loop handles its own receive errors and stops when the link is
        // replaced.
        _ = ReceiveLoopAsync(link, cts.Token);

        // If session-created has not arrived within ReadyTimeout, fail, but only if this link is
        // still current.
        _readyTimeout = _scheduler.After(RealtimeConstants.ReadyTimeout, () =>
        {
            if (!ReferenceEquals(_socket, link) || State is RealtimeState.Ready) return;
            Fail("realtime handshake timeout");
        });
    }

    // 强制关实时并结算
    public void Stop()
    {
        // Teardown first so the receive loop stops before turn state is wiped; then billing is
        // settled and State becomes Disabled.
        TeardownSocket();
        ResetTurnState();
        SettleAndForget();
        State = Disabled;
    }

    // 进程退出兜底：同步等待结算完成（最多 timeout）
    public void SettleBlocking(TimeSpan timeout)
    {
        // Takes the credential so a later SettleAndForget finds none and does not end the session
        // twice.
        var credential = _credential;
        if (credential is null) { _log.Write("[RealtimeTranscribe] settleBlocking: no credential"); return; }
        int billedSeconds = _billedSeconds;
        _credential = null;
        _billedSeconds = 0;

        // Not disposed: the settlement callback may still come after the wait has given up.
        var done = new ManualResetEventSlim(false);
        _session.EndSession(credential.SessionId, billedSeconds, () => done.Set());
        // Returns after the callback or the timeout, whichever is first; the outcome is not
        // reported.
        done.Wait(timeout);
    }

    public void SettleBlocking() => SettleBlocking(RealtimeConstants.SettleTimeoutNormalExit);

    // 开始一轮新语音：递增 epoch，旧 epoch 的一切回调/缓冲从此作废
    public void StartTurn()
    {
        // Preference turned off mid-session: stop accepting audio and close any live connection or
        // unsettled session.
        if (!PremiumEnabled)
        {
            _acceptingAudio = false;
            if (_socket is not null || _credential is not null) { Stop(); }
            return;
        }
        // No forced clear; BeginNewTurn still clears leftover or unconfirmed audio.
        BeginNewTurn("start", false);
        _acceptingAudio = true;
    }

    // 推一帧 16kHz 单声道 S16LE PCM
    public void AppendPcm16(ReadOnlyMemory<byte> frame)
    {
        // Audio is ignored outside a turn and after FinishCurrentTurnAsync or CancelTurn.
        if (!_acceptingAudio || frame.IsEmpty) { return; }
        switch (State)
        {
            // Connected: send at once through the ordered queue.
            case RealtimeState.Ready:
                var s = _socket;
                if (s is null) { return; }
                _turnAudioBytes += frame.Length;
                _serverBufferDirty = true;
                _noAudioSinceClear = false;
                Enqueue(s, AppendMessage(frame.Span));
                return;
            case RealtimeState.Connecting:
                // Copied so the frame outlives the caller's buffer until the flush.
                _pendingAudio.Add(frame.ToArray());
                _pendingAudioBytes += frame.Length;
                // Drops the oldest frames until under the cap and marks the turn truncated, since
                // its start is lost; at 32,000 bytes per second a 20 ms frame is 640 bytes.
                while (_pendingAudioBytes > RealtimeConstants.PendingAudioCapBytes && _pendingAudio.Count > 0)
                {
                    var dropped = _pendingAudio[0];
                    _pendingAudio.RemoveAt(0);
                    _pendingAudioBytes -= dropped.Length;
                    _turnTruncated = true;
                }
                return;
            // Failed or Disabled: the frame is discarded.
            default:
                return;
        }
    }

    // 收尾：返回该轮转写（null = 调用方走本地链兜底）
    public async Task<string?> FinishCurrentTurnAsync(int waitForFinalMs = RealtimeConstants.DefaultWaitForFinalMs)
    {
        _acceptingAudio = false;
        // An earlier call is still waiting for its final; release it so it returns with what it
        // has.
        if (_finalWaiter is not null)
        {
            SignalFinalArrived();
            ResetTurnBuffers();
        }

        // The socket is captured so each later await can detect that the link was replaced.
        if (State is not RealtimeState.Ready || _socket is not { } socketTmp)
        {
            ResetTurnBuffers();
            return null;
        }

        if (_turnTruncated)     // 可能缺头音频，宁可整体 defer
        {
            _log.Write($"[RealtimeTranscribe] turn truncated (connect took {Elapsed(_connectStartedAt)}s), defer to local");
            ResetTurnBuffers();
            return null;
        }
        // 4800 字节 = 150ms；不足直接跳过 commit
        if (_turnAudioBytes < RealtimeConstants.MinCommitBytes)
        {
            _log.Write($"[RealtimeTranscribe] turn too short ({_turnAudioBytes} bytes), skip commit");
            ResetTurnBuffers();
            return null;
        }

        // Captured before any await; a StartTurn or CancelTurn during the awaits changes
        // _turnEpoch.
        int epoch = _turnEpoch;
        string? committedItem = _currentItemId;

        // The same budget applies to each of the two drains and to the final wait, so the call can
        // take about three times waitForFinalMs; negative values become 0.
        var budget = TimeSpan.FromMilliseconds(Math.Max(0, waitForFinalMs));
        // Waits until the queued appends are written, then checks the socket and epoch again
        // before committing.
        if (!await DrainSendQueueAsync(budget))
        {
            _log.Write("[RealtimeTranscribe] send backlog not drained in time, defer to local");
            // Buffers are reset only if no newer turn took them over during the await.
            if (_turnEpoch == epoch) { ResetTurnBuffers(); }
            return null;
        }

        if (State is not RealtimeState.Ready || !ReferenceEquals(_socket, socketTmp))
        {
            if (_turnEpoch == epoch) { ResetTurnBuffers(); }
            return null;
        }
        // A new turn started during the drain; no commit is sent for this epoch.
        if (_turnEpoch != epoch)
        {
            _log.Write($"[RealtimeTranscribe] turn #{epoch} superseded before commit, defer to local");
            return null;
        }

        SendCommit(socketTmp, epoch);

        // Second drain confirms the commit frame itself was written.
        if (!await DrainSendQueueAsync(budget))
        {
            _log.Write("[RealtimeTranscribe] commit not flushed in time, defer to local");
            if (_turnEpoch == epoch) { ResetTurnBuffers(); }
            return null;
        }

        if (State is not RealtimeState.Ready || !ReferenceEquals(_socket, socketTmp))
        {
            if (_turnEpoch == epoch) { ResetTurnBuffers(); }
            return null;
        }

        _log.Write($"[RealtimeTranscribe] turn #{epoch} commit sent (+{SinceTurnStart(epoch)}s)");
        var waiter = new TaskCompletionSource<bool>();
        bool timedOut = false;
        _finalWaiter = waiter;
        _finalWaiterEpoch = epoch;
        _finalDeadline?.Dispose();
        // Deadline for the final; the epoch check makes a timer from an earlier wait do nothing.
        _finalDeadline = _scheduler.After(budget, () =>
        {
            if (_finalWaiterEpoch != epoch) { return; }
            timedOut = true;
            SignalFinalArrived();
        });

        // Completed by the current turn's completed or failed event, a new turn, Fail, Stop,
        // another finish call or this deadline.
        await waiter.Task;

        // 归属经 committed/completed 事件确立；没有时回落到 commit 前记录的 item
        string? key = _itemByEpoch.TryGetValue(epoch, out var owner) ? owner : committedItem;
        // Per-item maps keep text for superseded turns until retired-item eviction.
        string text = (key is not null && _finalByItem.TryGetValue(key, out var f) ? f : "").Trim();
        string live = (key is not null && _buckets.TryGetValue(key, out var b) ? b : "").Trim();

        // The completed transcript wins; if it is empty, the accumulated deltas are used, for
        // example on timeout after partial text.
        string result = text.Length == 0 ? live : text;
        bool superseded = _turnEpoch != epoch;
        if (!superseded)
        {
            // Only the owning turn may reset the shared turn buffers.
            ResetTurnBuffers();
        }
        else
        {
            _log.Write($"[RealtimeTranscribe] turn superseded, recovered {result.Length} chars from item archive");
        }

        // Label for the log line only.
        string outcome = timedOut ? $"timeout {budget.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture)}s"
            : superseded ? "superseded"
            : State is not RealtimeState.Ready ? "connection lost" : "released";
        if (text.Length > 0) { _log.Write($"[RealtimeTranscribe] turn #{epoch} return final ({text.Length} chars)"); }
        else if (live.Length > 0) { _log.Write($"[RealtimeTranscribe] turn #{epoch} return live ({live.Length} chars, {outcome})"); }
        else { _log.Write($"[RealtimeTranscribe] turn #{epoch} return null ({outcome}, no text)"); }
        // Empty text becomes null, meaning the caller uses the local path.
        return result.Length == 0 ? null : result;
    }

    // 取消当前语音轮次：作废本轮；已连接则发 clear 让服务端丢弃积压音频
    public void CancelTurn()
    {
        _acceptingAudio = false;
        // forceClear asks the server to discard the cancelled audio once the session is ready.
        BeginNewTurn("cancel", true);
    }

    /// <summary>
    /// Null while connecting, so no clear is sent before the session exists.
    /// </summary>
    private IWebSocketLink? SocketIfReady => State is RealtimeState.Ready ? _socket : null;

    private void BeginNewTurn(string label, bool forceClear)
    {
        // Raising the epoch first makes every later event for the old item fail the owner check.
        _turnEpoch += 1;
        RetireCurrentItem();
        LiveTranscript = "";
        FinalTranscript = "";
        _turnTruncated = false;
        // Releases any FinishCurrentTurnAsync still waiting so it reads what the old turn has.
        SignalFinalArrived();
        // Also discards audio buffered while connecting.
        ResetTurnBuffers();
        _turnStartedAt[_turnEpoch] = _clock.UtcNow;
        // Once over 64 entries, epochs more than 64 behind are removed; at turn 100, epochs 35 and
        // below go.
        if (_turnStartedAt.Count > 64)
        {
            var stale = new List<int>();
            foreach (var e in _turnStartedAt.Keys) { if (_turnEpoch - e > 64) { stale.Add(e); } }
            foreach (var e in stale) { _turnStartedAt.Remove(e); }
        }
        _log.Write($"[RealtimeTranscribe] turn #{_turnEpoch} {label} ({StateName})");
        var sock = SocketIfReady;    // 连接期间不碰 socket
        if (sock is not null)
        {
            // At most one clear is sent, picked by this priority.
            if (forceClear) { SendClear(sock, "cancel"); }
            // 上轮残留音频的 clear
            else if (_serverBufferDirty) { SendClear(sock, "上一轮残留音频"); }
            // 上轮 commit 没等到确认：先清空缓冲当屏障，把那条 commit 的归属钉死
            else if (HasPendingCommit)
                SendClear(sock, "上一轮 commit 未确认，作屏障");
        }
    }

    private bool HasPendingCommit { get { foreach (var a in _pendingAcks) { if (a.Kind == AckKind.Commit) { return true; } } return false; } }

    /// <summary>
    /// The commit is queued as pending before the frame is queued, so the committed event can find
    /// it.
    /// </summary>
    private void SendCommit(IWebSocketLink socket, int epoch)
    {
        _pendingAcks.Add(new PendingAck(AckKind.Commit, epoch, ++_ackSeq));
        // A commit empties the server buffer, so no clear is needed for this audio next turn.
        _serverBufferDirty = false;
        Enqueue(socket, CommitMessage());
    }

    private void SendClear(IWebSocketLink socket, string why)
    {
        _pendingAcks.Add(new PendingAck(AckKind.Clear, _turnEpoch, ++_ackSeq));
        _serverBufferDirty = false;
        // Unknown items before the next append are retired, since they cannot come from new audio.
        _noAudioSinceClear = true;
        Enqueue(socket, ClearMessage());
        _log.Write($"[RealtimeTranscribe] turn #{_turnEpoch} clear sent ({why})");
    }

    // ---- WebSocket 接收 ----

    private async Task ReceiveLoopAsync(IWebSocketLink link, CancellationToken ct)
    {
        // Stops on cancellation, when the link is no longer current, or after a receive error.
        while (!ct.IsCancellationRequested)
        {
            WsMessage message;
            try { message = await link.ReceiveAsync(ct); }
            catch (Exception ex)
            {
                // Errors after cancellation or on a replaced link are expected and not reported.
                if (ct.IsCancellationRequested || !ReferenceEquals(_socket, link)) { break; }
                Fail($"realtime disconnected: {ex.Message}");
                break;
            }
            if (!ReferenceEquals(_socket, link)) { break; }

            // Text and binary messages are both parsed as JSON; events without a type are ignored.
            IReadOnlyDictionary<string, object?>? evt = message switch
            { WsMessage.Text t => JsonMap.Parse(t.Value), WsMessage.Binary b => JsonMap.Parse(b.Value), _ => null };
            string? type = JsonMap.String(evt, "type");
            if (evt is not null && type is not null) { Handle(type, evt); }
        }
    }

    private void Handle(string type, IReadOnlyDictionary<string, object?> evt)
    {
        switch (type)
        {
            // Session ready: cancel the handshake timer, go Ready and flush the audio buffered
            // while connecting.
            case RealtimeConstants.EvtSessionCreated:
                _log.Write($"[RealtimeTranscribe] ready in {Elapsed(_connectStartedAt)}s");
                _readyTimeout?.Dispose();
                _readyTimeout = null;
                State = Ready;
                FlushPendingAudio();
                return;

            case RealtimeConstants.EvtTranscriptionDelta:
            {
                // OwnerOf may bind or retire the item as a side effect.
                if (JsonMap.String(evt, "item_id") is not { } tdItem || JsonMap.String(evt, "delta") is not { } delta) { return; }
                if (OwnerOf(tdItem) is not { } turn) { LogReject(tdItem, null); return; }
                // Deltas accumulate before the turn check, so a superseded FinishCurrentTurnAsync
                // can still recover them; "he" then "llo" gives "hello".
                _buckets[tdItem] = (_buckets.TryGetValue(tdItem, out var prev) ? prev : "") + delta;
                if (turn != _turnEpoch) { LogReject(tdItem, turn); return; }
                LiveTranscript = _buckets[tdItem];
                break;
            }

            // 权威终稿
            case RealtimeConstants.EvtTranscriptionCompleted:
            {
                if (JsonMap.String(evt, "item_id") is not { } itemId) { return; }
                // Each completed event adds whole seconds rounded up: 2.1 adds 3; negatives add 0.
                if (JsonMap.Number(JsonMap.Map(evt, "usage"), "seconds") is { } seconds) { _billedSeconds += Math.Max(0, (int)Math.Ceiling(seconds)); }
                string text = JsonMap.String(evt, "transcript") ?? "";
                // Stored before the owner check for the same recovery reason as deltas.
                _finalByItem[itemId] = text;
                int? owner = OwnerOf(itemId);
                // Confirms the pending commit even when no committed event arrived.
                if (owner is { } doneTurn) { AckByCompletion(itemId, doneTurn); }
                _log.Write($"[RealtimeTranscribe] completed item={itemId} turn #{owner?.ToString(CultureInfo.InvariantCulture) ?? "?"} (+{SinceTurnStart(owner)}s, {text.Length} chars, sha8={Sha8(text)})");
                // Only the current turn updates FinalTranscript and releases the waiter.
                if (owner != _turnEpoch) { LogReject(itemId, owner); return; }
                FinalTranscript = text;
                SignalFinalArrived();
                break;
            }

            case RealtimeConstants.EvtTranscriptionFailed:
            {
                // Only a failure on the current turn releases the waiter; FinishCurrentTurnAsync
                // then falls back to live text.
                if (JsonMap.String(evt, "item_id") is not { } failItem || OwnerOf(failItem) != _turnEpoch) { return; }
                _log.Write("[RealtimeTranscribe] transcription failed for current turn");
                SignalFinalArrived();
                break;
            }

            case RealtimeConstants.EvtBufferCommitted:
            {
                if (JsonMap.String(evt, "item_id") is not { } committed) { return; }
                HandleCommitted(committed);
                break;
            }
            case EvtBufferCleared:
                HandleCleared();
                break;

            case RealtimeConstants.EvtError:
            {
                var err = JsonMap.Map(evt, "error");
                string message = JsonMap.String(err, "message") ?? "realtime transcription error";
                string code = JsonMap.String(err, "code") ?? "";
                // Fatal errors tear the connection down; others are only logged.
                if (IsSessionFatal(message, code)) { Fail(message); }
                else { _log.Write($"[RealtimeTranscribe] non-fatal error: {message}"); }
                break;
            }
        }
    }

    private static bool IsSessionFatal(string message, string code)
    {
        // Codes must match a list entry exactly after lowercasing; messages need only contain a
        // fragment.
        string lowerCode = code.ToLowerInvariant();
        foreach (var fatal in RealtimeConstants.SessionFatalCodes)
        {
            if (lowerCode == fatal) { return true; }
        }
        string lowerMessage = message.ToLowerInvariant();
        foreach (var fragment in RealtimeConstants.SessionFatalMessageFragments)
        {
            if (lowerMessage.Contains(fragment, StringComparison.Ordinal)) { return true; }
        }
        return false;
    }

    private int? OwnerOf(string itemId)
    {
        // Not a pure lookup: the steps below may bind or retire the item.
        if (_epochByItem.TryGetValue(itemId, out var known)) { return known; }
        // Late event for an item of a dropped or cancelled turn.
        if (_retiredItems.Contains(itemId)) { return null; }    // 已作废轮次的晚到事件
        // 队首是待确认的 commit：认领它
        while (_pendingAcks.Count > 0 && _pendingAcks[0].Kind == AckKind.Commit)
        {
            var old = _pendingAcks[0];
            _pendingAcks.RemoveAt(0);
            // The commit at the head already has a different item, so that item counts as
            // confirmed and the next queued commit is tried; otherwise this item claims the
            // commit's epoch.
            if (_itemByEpoch.TryGetValue(old.Epoch, out var occupant) && occupant != itemId) { _ackedItems.Add(occupant); }
            else { Bind(itemId, old.Epoch, acked: true); return old.Epoch; }
        }
        // clear 之后、本轮尚未推过任何音频却来了未知 item：作废
        if (_noAudioSinceClear) { Retire(itemId); _log.Write($"[RealtimeTranscribe] 作废 item={itemId}（clear 后本轮尚未推音频）"); return null; }
        // No commit to claim and no item for this turn: bind provisionally and remember the ack
        // sequence.
        if (_currentItemId is null) { Bind(itemId, _turnEpoch, acked: false); _provisionalItem = itemId; _provisionalSeq = _ackSeq; return _turnEpoch; }
        // 本轮已绑给别的 item
        return null;
    }

    private void HandleCommitted(string itemId)
    {
        // Already confirmed through OwnerOf or a completed event.
        if (_ackedItems.Contains(itemId)) { return; }
        int removable = _pendingAcks.FindIndex(a => a.Kind == AckKind.Commit);
        if (removable < 0) { _log.Write($"[RealtimeTranscribe] committed item={itemId} 没有待确认的 commit，忽略"); return; }
        var pending = _pendingAcks[removable];
        // Removes the first commit and anything queued before it; with [Clear 3, Commit 4] both
        // go.
        _pendingAcks.RemoveRange(0, removable + 1);
        Bind(itemId, pending.Epoch, acked: true);
        _log.Write($"[RealtimeTranscribe] committed item={itemId} turn #{pending.Epoch} (+{SinceTurnStart(pending.Epoch)}s)");
    }

    private void HandleCleared()
    {
        // The first pending clear is the one acknowledged; commits ahead of it never got a
        // committed event.
        int idx = _pendingAcks.FindIndex(a => a.Kind == AckKind.Clear);
        if (idx < 0) { _log.Write("[RealtimeTranscribe] cleared 没有待确认的 clear，忽略"); return; }
        var cleared = _pendingAcks[idx];
        for (int i = 0; i < idx; i++)
        {
            if (_pendingAcks[i].Kind == AckKind.Commit)
            { _log.Write($"[RealtimeTranscribe] commit lost: turn #{_pendingAcks[i].Epoch} 的 commit 在 cleared 之前没等到 committed（多半被服务端报错），出队"); }
        }
        _pendingAcks.RemoveRange(0, idx + 1);
        _log.Write($"[RealtimeTranscribe] cleared turn #{cleared.Epoch} (+{SinceTurnStart(cleared.Epoch)}s)");
        // A provisional item bound after this clear was sent came from cleared audio: with clear
        // seq 5, an item bound when _ackSeq was 5 is disowned, one bound at 4 is kept.
        if (_provisionalItem is { } p && !_ackedItems.Contains(p) && _provisionalSeq >= cleared.Seq)
            Disown(p, "冒在 cleared 之前，属于被清掉的旧音频");
    }

    // committed 没带回来，但 completed 的 item 对上了队首 commit：直接认领
    private void AckByCompletion(string itemId, int epoch)
    {
        if (_ackedItems.Contains(itemId)) { return; }
        int idx = _pendingAcks.FindIndex(a => a.Kind == AckKind.Commit);
        // Only the first pending commit may be claimed, and only if it belongs to the same turn.
        if (idx < 0 || _pendingAcks[idx].Epoch != epoch) { return; }
        _pendingAcks.RemoveRange(0, idx + 1);
        _ackedItems.Add(itemId);
        if (_provisionalItem == itemId) { _provisionalItem = null; }
    }

    private void Bind(string itemId, int epoch, bool acked)
    {
        // An unconfirmed item of the same epoch is displaced by the new one.
        if (_itemByEpoch.TryGetValue(epoch, out var old) && old != itemId && !_ackedItems.Contains(old))
        { Disown(old, $"被 committed 的 item={itemId} 顶替"); }
        _epochByItem[itemId] = epoch;
        if (acked)
        {
            _ackedItems.Add(itemId);
            if (_provisionalItem == itemId) { _provisionalItem = null; }
        }
        // The epoch's slot keeps a confirmed item unless the new one is that item.
        if (!_itemByEpoch.TryGetValue(epoch, out var current) || !_ackedItems.Contains(current) || current == itemId)
        {
            _itemByEpoch[epoch] = itemId;
        }
        if (epoch == _turnEpoch)
        {
            _currentItemId = itemId;
            // Shows deltas that arrived before the binding.
            LiveTranscript = _buckets.TryGetValue(itemId, out var starter) ? starter : "";
        }
        else { Retire(itemId); }
    }

    private void Disown(string itemId, string why)
    {
        // Removes both directions of the binding and the deltas; the completed text stays until
        // eviction.
        if (_epochByItem.TryGetValue(itemId, out var e))
        {
            _epochByItem.Remove(itemId);
            if (_itemByEpoch.TryGetValue(e, out var o) && o == itemId) { _itemByEpoch.Remove(e); }
        }
        if (_currentItemId == itemId) { _currentItemId = null; LiveTranscript = ""; }
        if (_provisionalItem == itemId) { _provisionalItem = null; }
        _buckets.Remove(itemId);
        // Retiring after removal makes OwnerOf return null for later events of this item.
        Retire(itemId);
        _log.Write($"[RealtimeTranscribe] 作废 item={itemId}（{why}）");
    }

    private void RetireCurrentItem()
    {
        if (_currentItemId is { } cur) { Retire(cur); }
        _currentItemId = null;
    }

    private void Retire(string itemId)
    {
        if (_retiredItems.Contains(itemId)) { return; }
        _retiredItems.Add(itemId);
        // Evicts the oldest retired items past the cap and purges their entries from every item
        // map.
        while (_retiredItems.Count > RealtimeConstants.RetiredItemsCap)
        {
            var dropped = _retiredItems[0];
            _retiredItems.RemoveAt(0);
            _buckets.Remove(dropped);
            _finalByItem.Remove(dropped);
            _epochByItem.Remove(dropped);
            _ackedItems.Remove(dropped);
            _rejectLogged.Remove(dropped);
            var owners = new List<int>();
            foreach (var kv in _itemByEpoch) { if (kv.Value == dropped) { owners.Add(kv.Key); } }
            foreach (var k in owners) { _itemByEpoch.Remove(k); }
        }
    }

    // 每个异常 item 只记一次，避免高频事件刷爆日志
    private void LogReject(string itemId, int? owner)
    {
        // The set is emptied past 256 entries, so an item can be logged again after that.
        if (_rejectLogged.Count > 256) { _rejectLogged.Clear(); }
        if (!_rejectLogged.Add(itemId)) { return; }
        _log.Write($"[RealtimeTranscribe] 拒收 item={itemId}（{(owner is { } o ? $"属于 turn #{o}" : "已作废或无从归属")}，不属于本轮 #{_turnEpoch}）");
    }

    // ---- 终稿等待 ----

    private void SignalFinalArrived()
    {
        // Deadline and epoch are cleared even when no one is waiting; TrySetResult tolerates a
        // waiter already completed.
        _finalDeadline?.Dispose();
        _finalDeadline = null;
        _finalWaiterEpoch = null;
        var waiter = _finalWaiter;
        if (waiter is null) { return; }
        _finalWaiter = null;
        waiter.TrySetResult(true);
    }

    // ---- 内部 ----

    private void FlushPendingAudio()
    {
        try
        {
            // The finally still empties the buffer when there is no link, so stale audio is not
            // sent later.
            if (_socket is not { } link || _pendingAudio.Count == 0) { return; }
            foreach (var chunk in _pendingAudio)
            {
                _turnAudioBytes += chunk.Length;
                _serverBufferDirty = true;
                _noAudioSinceClear = false;
                Enqueue(link, AppendMessage(chunk));
            }
        }
        finally
        {
            _pendingAudio.Clear();
            _pendingAudioBytes = 0;
        }
    }

    private void Fail(string reason)
    {
        // State is set first so the handshake timer and loops see the failure; turn maps are kept
        // for recovery by FinishCurrentTurnAsync.
        State = new RealtimeState.Failed(reason);
        TeardownSocket();
        SignalFinalArrived();
        SettleAndForget();
        _log.Write($"[RealtimeTranscribe] failed: {reason}");
    }

    private void TeardownSocket()
    {
        // Makes an in-flight PerformStartAsync abandon its result.
        _connectionGeneration++;
        _readyTimeout?.Dispose();
        _readyTimeout = null;
        _receiveCts?.Cancel();
        _receiveCts?.Dispose();
        _receiveCts = null;
        var link = _socket;
        _socket = null;
        _acceptingAudio = false;
        // Queued frames and pending acks belong to the old connection and are dropped with it.
        ClearSendQueue();
        _pendingAcks.Clear();
        _serverBufferDirty = false;
        _noAudioSinceClear = false;
        _provisionalItem = null;
        if (link is not null)
        {
            // 1000 is the WebSocket normal-closure code; disposal is not awaited.
            try { link.Close(1000); }
            catch (Exception ex) { _log.Write($"[RealtimeTranscribe] close failed: {ex.Message}"); }
            _ = DisposeQuietlyAsync(link);
        }
    }

    private async Task DisposeQuietlyAsync(IWebSocketLink link)
    {
        try { await link.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) { _log.Write($"[RealtimeTranscribe] dispose failed: {ex.Message}"); }
    }

    private void SettleAndForget()
    {
        // Takes the credential before EndSession so the other settle path finds none.
        var credential = _credential;
        if (credential is null) { _log.Write("[RealtimeTranscribe] settleAndForget: no credential"); return; }
        int billedSeconds = _billedSeconds;
        _credential = null;
        _billedSeconds = 0;
        _session.EndSession(credential.SessionId, billedSeconds, null);
    }

    private void ResetTurnBuffers()
    {
        _pendingAudio.Clear();
        _pendingAudioBytes = 0;
        _turnAudioBytes = 0;
        _turnTruncated = false;
    }

    private void ResetTurnState()
    {
        // Full wipe used by Stop: the epoch increment plus cleared maps reject any event still
        // arriving.
        _turnEpoch++;
        RetireCurrentItem();
        _retiredItems.Clear();
        _buckets.Clear();
        _finalByItem.Clear();
        _itemByEpoch.Clear();
        _epochByItem.Clear();
        _ackedItems.Clear();
        _pendingAcks.Clear();
        _provisionalItem = null;
        _rejectLogged.Clear();
        _turnStartedAt.Clear();
        LiveTranscript = "";
        FinalTranscript = "";
        SignalFinalArrived();
        ResetTurnBuffers();
    }

    // ---- 发送队列 ----

    private void Enqueue(IWebSocketLink link, string json)
    {
        _sendQueue.Enqueue(new QueuedFrame(link, json));
        // Frames added while the pump awaits a send are picked up by the same loop, keeping send
        // order.
        if (!_pumping) { _ = PumpSendQueueAsync(); }
    }

    private async Task PumpSendQueueAsync()
    {
        _pumping = true;
        try
        {
            while (_sendQueue.Count > 0)
            {
                var frame = _sendQueue.Dequeue();
                try
                {
                    await frame.Link.SendAsync(frame.Json, default);
                }
                catch (Exception ex)
                {
                    _log.Write($"[RealtimeTranscribe] send failed: {ex.Message}");
                    // Frames after a failed send are dropped; Fail runs only if the failed link is
                    // still current.
                    _sendQueue.Clear();
                    if (ReferenceEquals(_socket, frame.Link)) { Fail("realtime send failed"); }
                    return;
                }
            }
        }
        finally
        {
            _pumping = false;
            // Waiters are released with true even when the loop ended on a send error;
            // FinishCurrentTurnAsync re-checks State and the socket afterwards.
            ReleaseDrainWaiter(true);
        }
    }

    private async Task<bool> DrainSendQueueAsync(TimeSpan budget)
    {
        if (!_pumping && _sendQueue.Count == 0) { return true; }
        // All callers share one waiter, so one caller's timeout resolves it false for everyone
        // waiting.
        var waiter = _drainWaiter ??= new TaskCompletionSource<bool>();
        var timeout = _scheduler.After(budget, () => waiter.TrySetResult(false));
        try { return await waiter.Task; }
        finally { timeout.Dispose(); }
    }

    private void ReleaseDrainWaiter(bool drained)
    {
        var waiter = _drainWaiter;
        if (waiter is null) { return; }
        _drainWaiter = null;
        waiter.TrySetResult(drained);
    }

    private void ClearSendQueue()
    {
        _sendQueue.Clear();
        // If the pump is running, its finally releases the waiter instead.
        if (!_pumping) { ReleaseDrainWaiter(false); }
    }

    /// <summary>
    /// PCM bytes are sent base64-encoded inside the JSON append event.
    /// </summary>
    private static string AppendMessage(ReadOnlySpan<byte> pcm16) =>
        JsonMap.Serialize(new Dictionary<string, object> { ["type"] = "input_audio_buffer.append", ["audio"] = Convert.ToBase64String(pcm16) });

    private static string CommitMessage() =>
        JsonMap.Serialize(new Dictionary<string, object> { ["type"] = "input_audio_buffer.commit" });

    private static string ClearMessage() =>
        JsonMap.Serialize(new Dictionary<string, object> { ["type"] = "input_audio_buffer.clear" });

    // ---- 诊断 ----

    private string Elapsed(DateTimeOffset since) =>
        (_clock.UtcNow - since).TotalSeconds.ToString("F2", CultureInfo.InvariantCulture);

    private string StateName => State switch
    {
        RealtimeState.Ready => "ready",
        RealtimeState.Connecting => "connecting",
        RealtimeState.Failed => "failed",
        _ => "disabled",
    };

    private string SinceTurnStart(int? epoch) =>
        epoch is { } e && _turnStartedAt.TryGetValue(e, out var startedAt) ? Elapsed(startedAt) : "?";

    /// <summary>
    /// First 8 lowercase hex digits of the SHA-256 of the UTF-8 text, so logs can tell transcripts
    /// apart without their content.
    /// </summary>
    private static string Sha8(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 8).ToLowerInvariant();

    /// <summary>
    /// Ids longer than 12 characters are cut to their first 12 for logs.
    /// </summary>
    private static string ShortId(string sessionId) => sessionId.Length > 12 ? sessionId.Substring(0, 12) : sessionId;

    /// <summary>
    /// Seq comes from _ackSeq and orders clears against provisional bindings.
    /// </summary>
    private readonly record struct PendingAck(AckKind Kind, int Epoch, int Seq);

    /// <summary>
    /// Each frame keeps its own link, so a send error is matched against the current socket before
    /// failing.
    /// </summary>
    private sealed class QueuedFrame
    {
        public QueuedFrame(IWebSocketLink link, string json)
        {
            Link = link;
            Json = json;
        }

        public IWebSocketLink Link { get; }
        public string Json { get; }
    }

    private enum AckKind
    {
        Commit = 0,
        Clear = 1,
    }
}
