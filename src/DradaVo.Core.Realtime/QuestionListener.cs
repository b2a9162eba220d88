/*
 * Turns meeting audio frames into question text through one of two recognizers. The local
 * transcriber is used while it is ready and the listen language is English; otherwise the realtime
 * service is used, fed PCM16 audio in turns. Start schedules StartCapture, which opens the stream,
 * begins a recognition session and arms the rotate and watchdog timers; stream stops, start
 * failures and recognizer errors reschedule work through the scheduler while _wantRunning is set.
 * A question comes either from a MIC capture (StartQuestionCapture, then
 * FinishQuestionCaptureAsync, then ReportCaptureOutcome) or from auto-commit, which raises
 * OnUtteranceReady after silence or a final result. The fields are shared, without locking, by
 * capture events, scheduler callbacks and async continuations.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.Realtime;

public sealed class QuestionListener : IQuestionListener, System.ComponentModel.INotifyPropertyChanged, IQuestionCaptureOutcome, IDisposable
{
	private readonly ISystemAudioCapture _capture;
	private readonly IRealtimeTranscribe _realtime;
	private readonly ILocalTranscriber _local;
	private readonly ILanguagePreferences _lang;
	private readonly IClock _clock;
	private readonly IScheduler _scheduler;
	private readonly ILogSink _log;
	/// <summary>
	/// Prefix put on every log line this listener writes.
	/// </summary>
	private const string LogTag = QuestionListenerConstants.LogModule;

	/// <summary>
	/// The caller's intent to listen. Start sets it and only Stop clears it, so the reconnect,
	/// retry and watchdog paths keep restarting after failures until Stop is called.
	/// </summary>
	private bool _wantRunning;
	/// <summary>
	/// Together with _scheduledStartAt, this lets Start keep only the earliest pending start.
	/// MaxValue means no start is pending.
	/// </summary>
	private bool _startScheduled;
	private DateTimeOffset _scheduledStartAt = DateTimeOffset.MaxValue;
	/// <summary>
	/// Handles to pending one-shot callbacks. Each is disposed before it is replaced, so at most
	/// one of each kind is pending.
	/// </summary>
	private IDisposable? _scheduledStart;
	private IDisposable? _reconnect;
	private IDisposable? _startRetry;
	private IDisposable? _recognitionErrorRestart;

	/// <summary>
	/// The lambda is stored so that Dispose can unsubscribe the same delegate instance.
	/// </summary>
	private readonly Action<AppLang> _onListenLanguageChanged;
	private bool _disposed;

	public QuestionListener(
		ISystemAudioCapture capture,
		IRealtimeTranscribe realtime,
		ILocalTranscriber local,
		ILanguagePreferences lang,
		IClock clock,
		IScheduler scheduler,
		ILogSink log)
	{
		_capture = capture;
		_realtime = realtime;
		_local = local;
		_lang = lang;
		_clock = clock;
		_scheduler = scheduler;
		_log = log;
		_capture.OnFrame += HandleFrame;
		_capture.OnStreamStopped += HandleStreamStopped;
		_onListenLanguageChanged = _ => ReloadSpeechLocaleIfNeeded();
		_lang.OnListenLanguageChanged += _onListenLanguageChanged;
		_realtime.PropertyChanged += OnRealtimeChanged;
	}

	public void Dispose()
	{
		// Dispose is idempotent. Unsubscribing and setting _disposed before Stop means a
		// stream-stopped callback raised during Stop schedules no reconnect.
		if (_disposed) return;
		_disposed = true;
		_capture.OnFrame -= HandleFrame;
		_capture.OnStreamStopped -= HandleStreamStopped;
		_lang.OnListenLanguageChanged -= _onListenLanguageChanged;
		_realtime.PropertyChanged -= OnRealtimeChanged;
		Stop();
	}

	#region Observable state

	public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
	private void Raise(string name) =>
		PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

	private bool _isRunning;

	/// <summary>Gate the UI binds.</summary>
	public bool IsRunning
	{
		get => _isRunning;
		// Each setter raises PropertyChanged only when the value actually changes.
		private set { if (_isRunning != value) { _isRunning = value; Raise(nameof(IsRunning)); } }
	}

	private bool _isCapturingQuestion;

	/// <summary>True while the user is capturing a question (main MIC button down → up).</summary>
	public bool IsCapturingQuestion
	{
		get => _isCapturingQuestion;
		private set { if (_isCapturingQuestion != value) { _isCapturingQuestion = value; Raise(nameof(IsCapturingQuestion)); } }
	}

	private string _liveTranscript = "";

	/// <summary>Last recognized words (shown live).</summary>
	public string LiveTranscript
	{
		get => _liveTranscript;
		private set { if (_liveTranscript != value) { _liveTranscript = value; Raise(nameof(LiveTranscript)); } }
	}

	private string _lastQuestion = "";

	/// <summary>Most recent question text (pinned on the Home screen).</summary>
	public string LastQuestion
	{
		get => _lastQuestion;
		private set { if (_lastQuestion != value) { _lastQuestion = value; Raise(nameof(LastQuestion)); } }
	}

	private string _statusText = "未启动";

	/// <summary>Human feedback: 监听中/待命中/已截取题目 etc.</summary>
	public string StatusText
	{
		get => _statusText;
		private set { if (_statusText != value) { _statusText = value; Raise(nameof(StatusText)); } }
	}

	private float _level;
	/// <summary>Live 0..1 input level for the waveform visualizer + voice gating.</summary>
	public float Level
	{
		get => _level;
		// Level is set once per accepted frame, so bound observers see a change event at frame
		// rate.
		private set { if (_level != value) { _level = value; Raise(nameof(Level)); } }
	}

	/// <summary>
	/// When this is true and no MIC capture is active, speech followed by silence, a final result
	/// or a rotation becomes a question raised through OnUtteranceReady.
	/// </summary>
	public bool AutoCommitEnabled { get; set; }

	/// <summary>
	/// Raised with the question text by CommitQuestionAndListenNext (realtime path) or
	/// WhisperCommitAsync (local path).
	/// </summary>
	public event Action<string>? OnUtteranceReady;

	/// <summary>Each speech-recognition restart bumps this so observers can re-bind.</summary>
	public int RecognitionSessionSerial { get; private set; }

	#endregion

	#region Question-capture state

	/// <summary>
	/// Finalized pieces of the current MIC capture. FinishQuestionCaptureAsync joins them with
	/// spaces.
	/// </summary>
	private readonly List<string> _captureSegments = new();
	/// <summary>
	/// Prefix that StrippedOfBaseline removes from recognizer text during a capture.
	/// BeginRecognition resets it, because a new session's text does not repeat an old one.
	/// </summary>
	private string _captureBaseline = "";
	/// <summary>
	/// Timestamped recognizer texts, pruned to the SnapshotWindow. StartQuestionCapture reads this
	/// history to choose a baseline.
	/// </summary>
	private readonly List<(DateTimeOffset At, string Text)> _utteranceHistory = new();
	private DateTimeOffset _lastSpeechRestartAt = DateTimeOffset.MinValue;
	/// <summary>
	/// Results arriving before this instant are dropped, because they belong to the session that
	/// was just replaced.
	/// </summary>
	private DateTimeOffset _ignoreSpeechUntil = DateTimeOffset.MinValue;
	private DateTimeOffset _lastAudioAt = DateTimeOffset.MinValue;

	#endregion

	/// <summary>
	/// While paused, frames are dropped but the capture device stays open.
	/// </summary>
	private bool _paused;
	/// <summary>
	/// Both resamplers are kept across frames and rebuilt when the source rate or channel count
	/// changes.
	/// </summary>
	private StreamResampler? _realtimeResampler;
	private StreamResampler? _whisperResampler;
	private int _resamplerSourceRate;
	private int _resamplerChannels;

	private IDisposable? _silenceTimer;

	/// <summary>Main-button release: drains history → out-of-band Chat when text exists.</summary>
	public async Task<string?> FinishQuestionCaptureAsync()
	{
		// A pending auto-commit would race with this drain, so it is cancelled first.
		_silenceTimer?.Dispose();
		_silenceTimer = null;
		IsCapturingQuestion = false;

		// Local path: the whole buffer is transcribed once more, but only when it holds more than
		// 8000 samples (0.5 s at 16 kHz). With 8000 or fewer samples, neither branch runs. Bumping
		// _whisperGen first makes any partial still in flight discard its result.
		if (UseLocal && _whisperSamples.Count > QuestionListenerConstants.WhisperMinCommitSamples)
		{
			var chunk = _whisperSamples.ToArray();
			_whisperGen++;
			var finalText = await _local.TranscribeAsync(chunk);
			if (!string.IsNullOrWhiteSpace(finalText))
				_currentUtterance = finalText!;
		}
		else if (!UseLocal)
		{
			// The text of the finished turn, when there is any, replaces the current utterance
			// before it is merged below.
			if (await _realtime.FinishCurrentTurnAsync() is { } realtimeText) _currentUtterance = realtimeText;
			// The finished turn takes no more audio, so listening goes on in a new one.
			_realtime.StartTurn();
		}

		// A segment rolled during this capture and still being transcribed belongs to this question.
		await Task.WhenAny(_whisperSegment);
		FinalizeCurrentSessionSegment();
		// The buffer is emptied and the generation bumped so that late partials cannot write into
		// the next capture.
		_whisperSamples.Clear();
		_whisperGen++;
		var captured = string.Join(" ", _captureSegments).Trim();
		_captureSegments.Clear();
		_captureBaseline = "";
		_currentUtterance = "";
		LiveTranscript = captured;
		LastQuestion = captured;
		// This arms ReportCaptureOutcome to apply exactly one result to StatusText.
		_awaitingCaptureOutcome = true;
		// An empty capture keeps the "Capturing…" status until the outcome is reported.
		StatusText = captured.Length == 0 ? Tr("识别中…", "Capturing…") : Tr("已截取题目，生成中…", "Question captured — answering…");
		return captured;
	}

	/// <summary>
	/// Apply the capture result. Non-empty drain is acknowledged immediately;
	/// gotQuestion=false means Chat finished with empty text.
	/// </summary>
	public void ReportCaptureOutcome(bool gotQuestion)
	{
		// Only the first report after a finish has any effect. Later reports are ignored until the
		// next finish.
		if (!_awaitingCaptureOutcome) return;
		_awaitingCaptureOutcome = false;
		StatusText = gotQuestion
			? Tr("已截取题目，生成中…", "Question captured — answering…")
			: Tr("未识别到内容", "Nothing captured");
	}

	private bool _awaitingCaptureOutcome;

	/// <summary>
	/// Start a fresh question-capture turn. Called on MIC press. Snapshots the last
	/// 5 seconds of utterances so a question that started before the press still counts.
	/// </summary>
	public void StartQuestionCapture()
	{
		// Speech heard before the press is part of this capture, so a pending auto-commit must not take it.
		_silenceTimer?.Dispose();
		_silenceTimer = null;
		IsCapturingQuestion = true;
		_captureSegments.Clear();

		// Worked example, with history entries at now−8 s ("what is") and now−2 s ("what is your
		// name"). The backward scan skips now−2 s and stops at now−8 s, so the baseline becomes
		// "what is" and text heard within the last 5 s is kept.
		var cutoff = _clock.UtcNow - QuestionListenerConstants.CaptureLookback;
		string lookback = "";
		for (int i = _utteranceHistory.Count - 1; i >= 0; i--)
		{
			if (_utteranceHistory[i].At <= cutoff) { lookback = _utteranceHistory[i].Text; break; }
		}
		_captureBaseline = lookback;

		LiveTranscript = "";
		// Realtime teardown/reconnect must NOT gate the mic drain.
		_realtime.StartTurn();
		// Not awaited. A fault is only logged by RunDetached.
		RunDetached(_realtime.StartAsync(_lang.ListenLanguage), "realtime start");
		// Clearing the flag means an outcome reported for an earlier capture cannot change this
		// capture's status.
		_awaitingCaptureOutcome = false;
		StatusText = Tr("识别中…说完后点「结束并回答」", "Capturing… tap Finish when done");
		// Start also sets _wantRunning, so a press while stopped brings listening up after 0.2 s.
		if (!IsRunning) Start(QuestionListenerConstants.ResumeRestartDelay);
	}

	/// <summary>Hard reset for splash-cancel / force-restart paths.</summary>
	public void ResetCaptureState()
	{
		// Segments and live text are cleared. StatusText is reset only while an outcome is still
		// pending.
		_captureSegments.Clear();
		LiveTranscript = "";
		if (_awaitingCaptureOutcome)
		{
			_awaitingCaptureOutcome = false;
			StatusText = Tr("待命（点识别问题再截题）", "Idle — tap Capture Q");
		}
	}

	private void RecordUtteranceSnapshot(string text)
	{
		var now = _clock.UtcNow;
		_utteranceHistory.Add((now, text));
		// The 15 s window is longer than the 5 s lookback, so an entry older than the lookback
		// cutoff can remain available as a baseline.
		var cutoff = now - QuestionListenerConstants.SnapshotWindow;
		_utteranceHistory.RemoveAll(e => e.At < cutoff);
	}

	// Removes the part that was already in `_captureBaseline`, which belongs to the previous MIC session.
	private string StrippedOfBaseline(string text)
	{
		if (_captureBaseline.Length == 0) return text;
		// Matching is an ordinal prefix match. Text that does not start with the baseline is
		// returned unchanged. For example, with the baseline "hello there", the text "hello there
		// what is X" becomes "what is X".
		if (!text.StartsWith(_captureBaseline, StringComparison.Ordinal)) return text;
		return text[_captureBaseline.Length..].Trim(' ');
	}

	// Merges overlapping recognition sessions so the same sentence is not duplicated.
	private void FinalizeCurrentSessionSegment()
	{
		var seg = StrippedOfBaseline(_currentUtterance).Trim();
		// Segments shorter than two text elements are dropped as noise.
		if (CharCount(seg) < QuestionListenerConstants.SegmentMinChars) return;

		if (_captureSegments.Count > 0)
		{
			var last = _captureSegments[^1];
			// An equal or contained segment adds nothing. A segment that contains the last one
			// supersedes it.
			if (seg == last) return;
			if (last.Contains(seg, StringComparison.Ordinal)) return;
			if (seg.Contains(last, StringComparison.Ordinal))
			{
				_captureSegments[^1] = seg;
				return;
			}

			// Word sets are built by lowercasing and splitting on spaces. For example, "what is
			// your name" and "what is your full name" share 4 words, the smaller set has 4, and
			// the ratio 4/4 = 1.0 ≥ 0.7, so the two count as one sentence.
			var lastWords = new HashSet<string>(last.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
			var segWords = new HashSet<string>(seg.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
			if (lastWords.Count > 0 && segWords.Count > 0)
			{
				int common = 0;
				foreach (var w in lastWords) if (segWords.Contains(w)) common++;
				double ratio = (double)common / Math.Min(lastWords.Count, segWords.Count);
				if (ratio >= QuestionListenerConstants.SegmentOverlapRatio)
				{
					// Keep the LONGER one.
					if (CharCount(seg) > CharCount(last)) _captureSegments[^1] = seg;
					return;
				}
			}
		}

		// Only text that is not a repeat starts a new segment.
		_captureSegments.Add(seg);
	}

	internal void HandleRecognizerResult(string? text, bool isFinal, string? error)
	{
		// Results are dropped when not running, or when they arrive within the stale window after
		// a rebuild.
		if (!IsRunning) return;
		if (_clock.UtcNow < _ignoreSpeechUntil) return;

		if (text is not null)
		{
			var t = text.Trim();
			if (t.Length > 0)
			{
				// Every non-empty result becomes the current utterance and is added to the
				// lookback history, whatever the mode.
				_currentUtterance = t;
				RecordUtteranceSnapshot(t);
				if (IsCapturingQuestion)
				{
					var shown = StrippedOfBaseline(t);
					// During a capture, the live text shows the finalized segments followed by the
					// current session's text with the baseline removed.
					var prefix = _captureSegments.Count == 0 ? "" : string.Join(" ", _captureSegments) + " ";
					LiveTranscript = prefix + shown;
					StatusText = Tr("识别中…", "Capturing…");
				}
				else if (AutoCommitEnabled)
				{
					LiveTranscript = t;
					StatusText = Tr("听取中…", "Listening…");
					// Each partial restarts the silence timer, so a commit fires 2.8 s after the
					// last partial or voiced frame.
					ArmSilenceTimer();
				}
				else
				{
					LiveTranscript = t;
					StatusText = Tr("待命（点识别问题再截题）", "Idle — tap Capture Q");
				}
			}
			// A final result is acted on only when text is present. Capture and idle modes roll to
			// a new session, and auto-commit enqueues the utterance.
			if (isFinal)
			{
				if (IsCapturingQuestion)
				{
					FinalizeCurrentSessionSegment();
					_currentUtterance = "";
					BeginRecognition(force: true);
				}
				else if (AutoCommitEnabled)
				{
					CommitQuestionAndListenNext();
				}
				else
				{
					_currentUtterance = "";
					BeginRecognition(force: true);
				}
			}
		}
		if (error is not null)
		{
			_log.Write($"{LogTag} speech err: {error}");
			// Replacing the pending restart means a burst of errors leads to a single rebuild 0.4
			// s after the last one.
			_recognitionErrorRestart?.Dispose();
			_recognitionErrorRestart = _scheduler.After(QuestionListenerConstants.RecognitionErrorRestartDelay, () =>
			{
				_recognitionErrorRestart = null;
				if (!IsRunning) return;
				BeginRecognition(force: true);
			});
		}
	}

	// The realtime channel's failures come back into this state machine through the scheduler, like
	// every other callback. Its text answers a turn this listener finished, and is taken there.
	private void OnRealtimeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Only the Failed state is acted on. Its reason enters HandleRecognizerResult as an error
		// with no text.
		if (e.PropertyName == nameof(IRealtimeTranscribe.State) && _realtime.State is RealtimeState.Failed failed)
			_scheduler.After(TimeSpan.Zero, () => HandleRecognizerResult(null, false, failed.Reason));
	}

	private void HandleFrame(PcmFrame frame)
	{
		if (_disposed) return;
		if (!IsRunning) return;
		if (_paused) return;
		// The level is taken from the downmixed mono samples before any resampling.
		var mono = PcmConverter.ToMono(frame.Data.Span, frame.Format);
		Level = PcmConverter.Level(mono);
		_lastAudioAt = _clock.UtcNow;

		// Null resamplers, which StartCapture resets, or a change of format make the next frame
		// rebuild both resamplers.
		if (_realtimeResampler == null || _whisperResampler == null
			|| _resamplerSourceRate != frame.Format.SampleRate || _resamplerChannels != frame.Format.Channels)
		{
			_resamplerSourceRate = frame.Format.SampleRate;
			_resamplerChannels = frame.Format.Channels;
			_realtimeResampler = new StreamResampler(_resamplerSourceRate, RealtimeConstants.RealtimeSampleRate);
			_whisperResampler = new StreamResampler(_resamplerSourceRate, QuestionListenerConstants.WhisperRate);
		}
		// The realtime service receives PCM16 on every frame, even while the local path is in use.
		var realtimeMono = _realtimeResampler.Process(mono);
		var pcm16 = PcmConverter.MonoFloatToInt16Le(realtimeMono);
		if (pcm16.Length > 0) _realtime.AppendPcm16(pcm16);

		var whisperMono = _whisperResampler.Process(mono);
		// A voiced frame above the 0.03 level also holds off the auto-commit.
		if (AutoCommitEnabled && !IsCapturingQuestion && Level > QuestionListenerConstants.VoiceLevelThreshold) ArmSilenceTimer();
		if (UseLocal)
		{
			// Only the local path accumulates samples. WhisperTick then enforces the buffer
			// limits.
			_whisperSamples.AddRange(whisperMono);
			WhisperTick();
		}
	}

	#region Stream lifecycle

	private void StartCapture()
	{
		// Stop may have run between the scheduling and this call.
		if (!_wantRunning) { _startScheduled = false; return; }
		// Forces the first frame of the new stream to rebuild the resamplers.
		_realtimeResampler = null;
		_whisperResampler = null;

		// Start returns a failure value, or null on success.
		var failure = _capture.Start(true);
		if (failure != null)
		{
			IsRunning = false;
			_startScheduled = false;
			StatusText = Tr("音频监听不可用", "Audio listen unavailable");
			_log.Write($"{LogTag} start failed: {failure}");
			// A failed start is retried after 3 s, for as long as listening is still wanted.
			if (_wantRunning)
			{
				_startRetry?.Dispose();
				_startRetry = _scheduler.After(QuestionListenerConstants.StartRetryDelay, () => { _startRetry = null; Start(TimeSpan.Zero); });
			}
			return;
		}

		IsRunning = true;
		_startScheduled = false;
		StatusText = Tr("监听会议扬声器中", "Listening to meeting speaker");
		// A new session plus fresh rotate and watchdog timers. Re-entering this method replaces
		// both timers rather than duplicating them.
		BeginRecognition(force: true);
		ScheduleSpeechRestart();
		ScheduleWatchdog();
		_log.Write($"{LogTag} started OK");
	}

	// Reconnect with ~1.2s debounce.
	private void HandleStreamStopped(string? reason)
	{
		if (_disposed) return;
		_log.Write($"{LogTag} stream stopped ({reason}) — will restart if wanted");
		IsRunning = false;
		if (_wantRunning)
		{
			StatusText = Tr("监听中断，正在重连…", "Reconnect after interrupt…");
			// Clearing _startScheduled makes the reconnect's Start(0) replace any pending start
			// instead of deferring to it.
			_startScheduled = false;
			_reconnect?.Dispose();
			_reconnect = _scheduler.After(QuestionListenerConstants.StreamReconnectDelay, () => { _reconnect = null; Start(TimeSpan.Zero); });
		}
		else
		{
			StatusText = Tr("已停止", "Stopped");
		}
	}

	public void PauseRecognitionKeepingStream()
	{
		// Unlike Stop, pausing keeps _wantRunning, the device and any pending reconnect, start
		// retry or error restart. Only the timers are torn down.
		_paused = true;
		_capture.PauseKeepingDevice();
		IsCapturingQuestion = false;
		_captureSegments.Clear();
		_captureBaseline = "";
		_utteranceHistory.Clear();
		TeardownTimers();
		// Clearing _whisperBusy lets the next partial run. The bumped generation makes any partial
		// still in flight discard its result.
		_whisperSamples.Clear(); _whisperGen++; _whisperBusy = false;
		_currentUtterance = "";
		LiveTranscript = "";
		_awaitingCaptureOutcome = false;
		StatusText = Tr("已暂停", "Paused");
		_realtime.CancelTurn();
	}

	public void ResumeRecognition()
	{
		_paused = false;
		_capture.Resume();
		// If the stream died while paused, it is reopened after 0.2 s. Otherwise a new session and
		// the timers that pause tore down are re-armed.
		if (!IsRunning) { Start(QuestionListenerConstants.ResumeRestartDelay); return; }
		BeginRecognition(force: true);
		ScheduleSpeechRestart();
		ScheduleWatchdog();
	}

	public void Stop()
	{
		// The intent is cleared first, so any callback that fires later sees that listening is no
		// longer wanted.
		_wantRunning = false;
		IsCapturingQuestion = false;
		_captureSegments.Clear();
		_captureBaseline = "";
		_utteranceHistory.Clear();
		_scheduledStartAt = DateTimeOffset.MaxValue;
		_scheduledStart?.Dispose(); _scheduledStart = null;
		_reconnect?.Dispose(); _reconnect = null;
		_startRetry?.Dispose(); _startRetry = null;
		_recognitionErrorRestart?.Dispose(); _recognitionErrorRestart = null;
		TeardownTimers();
		_whisperSamples.Clear(); _whisperGen++; _whisperBusy = false;
		_capture.Stop();
		IsRunning = false;
		_awaitingCaptureOutcome = false;
		StatusText = Tr("已停止", "Stopped");
		_startScheduled = false;
		_currentUtterance = "";
		LiveTranscript = "";
		// Both transcribers are stopped, whichever one was in use.
		_local.Stop();
		_realtime.Stop();
	}

	/// <summary>Re-arm recognition when the listen language changes.</summary>
	public void ReloadSpeechLocaleIfNeeded()
	{
		// Nothing is rebuilt while listening is neither running nor wanted.
		if (!IsRunning && !_wantRunning) return;
		// The open session transcribes the old language: it is settled, and the next one is opened for the new.
		_realtime.Stop();
		// The rebuild picks the local or realtime path again, according to the new language.
		BeginRecognition(force: true);
	}

	public void Start(TimeSpan delay)
	{
		// The intent is recorded even when already running.
		_wantRunning = true;
		if (IsRunning) return;
		var scheduledAt = _clock.UtcNow + delay;
		// The earliest pending start wins. For example, with a start pending at t+3 s, Start(0.2
		// s) at t replaces it, while a later Start(3 s) is ignored.
		if (_startScheduled && scheduledAt >= _scheduledStartAt) return;
		_scheduledStart?.Dispose();
		_startScheduled = true;
		_scheduledStartAt = scheduledAt;
		StatusText = Tr("准备监听…", "Preparing…");
		_scheduledStart = _scheduler.After(delay, () =>
		{
			_scheduledStart = null;
			// Conditions are checked again when the callback fires, because Stop or a successful
			// start may have happened in between.
			if (!_wantRunning || IsRunning) { _startScheduled = false; return; }
			StartCapture();
		});
	}

	#endregion

	#region Speech recognition

	private bool _isRebuildingSpeech;

	private void BeginRecognition(bool force = false)
	{
		// Guards against re-entry while a rebuild runs. Each path clears the flag before
		// returning.
		if (_isRebuildingSpeech) return;
		// Unforced rebuilds are throttled to one every 2 s.
		if (!force && _clock.UtcNow - _lastSpeechRestartAt < QuestionListenerConstants.RecognitionRebuildMinInterval) return;
		_isRebuildingSpeech = true;

		_lastSpeechRestartAt = _clock.UtcNow;
		_ignoreSpeechUntil = _clock.UtcNow + QuestionListenerConstants.IgnoreStaleResultsWindow;
		_currentUtterance = "";
		_captureBaseline = "";
		// Observers re-bind on this serial, and CommitRealtimeTurnAsync compares it to see whether
		// a new session was already started.
		RecognitionSessionSerial++;

		// The local transcriber is started for English on supported hardware, even before it is
		// ready. UseLocal turns true once it is.
		if (_lang.ListenLanguage == AppLang.En && _local.IsSupportedHardware)
			_local.EnsureStarted();

		if (UseLocal)
		{
			// A new local session starts with an empty buffer and a new generation, so old
			// partials are dropped.
			_whisperSamples.Clear(); _whisperGen++;
			ArmWhisperPartialTimer();
			_isRebuildingSpeech = false;
			StatusText = Tr("监听会议扬声器中", "Listening to meeting speaker");
			return;
		}

		// The realtime path needs no partial polling, so the local timer is stopped.
		_whisperPartialTimer?.Dispose(); _whisperPartialTimer = null;
		_log.Write($"{LogTag} no local recognizer (whisper ready={_local.IsReady}, listen={_lang.ListenLanguage}); relying on realtime");
		_realtime.StartTurn();
		RunDetached(_realtime.StartAsync(_lang.ListenLanguage), "realtime start");
		_isRebuildingSpeech = false;
		StatusText = Tr("监听会议扬声器中", "Listening to meeting speaker");
	}

	private void ScheduleSpeechRestart()
	{
		_rotateTimer?.Dispose();
		// Fires every 40 s. On the local path it only rolls a capture segment, because WhisperTick
		// bounds the buffer. On the realtime path it acts like a final result.
		_rotateTimer = _scheduler.Every(QuestionListenerConstants.RecognitionRotateInterval, TimeSpan.Zero, () =>
		{
			if (!IsRunning) return;
			if (UseLocal)
			{
				if (IsCapturingQuestion) WhisperFinalizeSegment();
				return;
			}
			if (IsCapturingQuestion)
			{
				FinalizeCurrentSessionSegment();
				_currentUtterance = "";
				BeginRecognition(force: true);
			}
			else if (AutoCommitEnabled)
			{
				CommitQuestionAndListenNext();
			}
			else
			{
				_currentUtterance = "";
				BeginRecognition(force: true);
			}
		});
	}

	private void ScheduleWatchdog()
	{
		_watchdogTimer?.Dispose();
		// Every 8 s, a stream that is wanted but not running is restarted after 0.2 s. Start
		// ignores this when an earlier start is already pending.
		_watchdogTimer = _scheduler.Every(QuestionListenerConstants.WatchdogInterval, TimeSpan.Zero, () =>
		{
			if (!_wantRunning) return;
			if (!IsRunning)
			{
				_log.Write($"{LogTag} watchdog: stream dead → restart");
				Start(QuestionListenerConstants.WatchdogRestartDelay);
				return;
			}
		});
	}

	#endregion

	#region Auto-commit

	private void ArmSilenceTimer()
	{
		_silenceTimer?.Dispose();
		// The local path can commit directly. The realtime path must first finish its turn
		// asynchronously.
		_silenceTimer = _scheduler.After(QuestionListenerConstants.AutoCommitSilenceGap, () =>
		{
			_silenceTimer = null;
			if (UseLocal) CommitQuestionAndListenNext();
			else RunDetached(CommitRealtimeTurnAsync(), "realtime commit");
		});
	}

	// The cloud channel transcribes a turn only once it is finished, so the turn is finished first.
	private async Task CommitRealtimeTurnAsync()
	{
		if (await _realtime.FinishCurrentTurnAsync() is { } text) _currentUtterance = text;
		// A capture started or a stop made while the turn was finishing leaves the text alone.
		if (!IsRunning || IsCapturingQuestion) return;
		// CommitQuestionAndListenNext starts a new session only when it enqueues a question or
		// auto-commit is off. An unchanged serial means none was started.
		var serial = RecognitionSessionSerial;
		CommitQuestionAndListenNext();
		// A turn too short to ask is still over: listening goes on in a new one.
		if (serial == RecognitionSessionSerial && !_paused) BeginRecognition(force: true);
	}

	private void CommitQuestionAndListenNext()
	{
		// The local path keeps its own buffer and commit logic.
		if (UseLocal) { WhisperCommit(); return; }
		if (_paused)
		{
			_currentUtterance = "";
			LiveTranscript = "";
			return;
		}
		var question = _currentUtterance.Trim();
		// With auto-commit off, a commit only rolls the session, finalizing a capture segment
		// first.
		if (!AutoCommitEnabled)
		{
			if (IsCapturingQuestion)
			{
				FinalizeCurrentSessionSegment();
				LiveTranscript = string.Join(" ", _captureSegments);
			}
			_currentUtterance = "";
			BeginRecognition(force: true);
			return;
		}
		_silenceTimer?.Dispose();
		_silenceTimer = null;
		// An utterance shorter than 8 text elements is left in place without starting a new
		// session. For example, "yes ok" counts 6.
		if (CharCount(question) < QuestionListenerConstants.AutoCommitMinChars) return;

		LastQuestion = question;
		_currentUtterance = "";
		LiveTranscript = "";
		StatusText = Tr("已入队，继续听下一题…", "Queued — listening for next…");
		_log.Write($"{LogTag} enqueue Q chars={question.Length}");
		// The question is raised before the new session clears any state.
		OnUtteranceReady?.Invoke(question);
		BeginRecognition(force: true);
	}

	#endregion

	#region Local Whisper path

	/// <summary>
	/// Mono samples at WhisperRate (16 kHz) since the last commit, segment or trim.
	/// </summary>
	private readonly List<float> _whisperSamples = new();
	/// <summary>
	/// The latest segment transcription, which FinishQuestionCaptureAsync awaits.
	/// </summary>
	private Task _whisperSegment = Task.CompletedTask;
	private bool _whisperBusy;
	/// <summary>
	/// Bumped whenever the buffer is cleared or taken. A partial result from an older generation is
	/// discarded.
	/// </summary>
	private int _whisperGen;

	/// <summary>
	/// The latest text of the open session, written by recognizer results and local partials.
	/// </summary>
	private string _currentUtterance = "";

	/// <summary>
	/// Evaluated on every use, so the path can switch in the middle of a session when the local
	/// transcriber becomes ready.
	/// </summary>
	private bool UseLocal => _local.IsReady && _lang.ListenLanguage == AppLang.En;

	private string Tr(string zh, string en) => _lang.UiLanguage == AppLang.En ? en : zh;

	private void WhisperTick()
	{
		if (IsCapturingQuestion)
		{
			// At 16 kHz, 640000 samples are 40 s. Captures are split into segments of about that
			// length.
			if (_whisperSamples.Count > QuestionListenerConstants.WhisperCaptureRollSamples)
			{
				WhisperFinalizeSegment();
				return;
			}
		}
		else
		{
			if (AutoCommitEnabled)
			{
				// 960000 samples are 60 s. Auto-commit forces a commit there even without silence.
				if (_whisperSamples.Count > QuestionListenerConstants.WhisperAutoForceCommitSamples)
				{
					CommitQuestionAndListenNext();
					return;
				}
			}
			else
			{
				if (_whisperSamples.Count > QuestionListenerConstants.WhisperIdleTrimAtSamples)
					_whisperSamples.RemoveRange(0, _whisperSamples.Count - QuestionListenerConstants.WhisperIdleKeepSamples);
			}
		}
	}

	private IDisposable? _whisperPartialTimer;
	private IDisposable? _rotateTimer;
	private IDisposable? _watchdogTimer;

	private void ArmWhisperPartialTimer()
	{
		_whisperPartialTimer?.Dispose();
		// Partials are polled every 2.5 s while the local path is active.
		_whisperPartialTimer = _scheduler.Every(
			QuestionListenerConstants.WhisperPartialInterval,
			TimeSpan.Zero,
			WhisperPartialTick);
	}

	private void WhisperPartialTick()
	{
		// _whisperBusy allows only one partial transcription at a time. It is cleared when that
		// transcription completes or throws, or by pause and stop.
		if (!UseLocal || !IsRunning || _whisperBusy) return;
		// More than 12000 samples (0.75 s) are needed before a partial is attempted.
		if (_whisperSamples.Count <= QuestionListenerConstants.WhisperMinPartialSamples) return;
		var takeGen = _whisperGen;
		// Only the newest 192000 samples (12 s) are sent, which bounds the cost of each partial.
		var snapshot = _whisperSamples.Count > QuestionListenerConstants.WhisperPartialWindowSamples
			? _whisperSamples.GetRange(_whisperSamples.Count - QuestionListenerConstants.WhisperPartialWindowSamples,
				QuestionListenerConstants.WhisperPartialWindowSamples).ToArray()
			: _whisperSamples.ToArray();
		_whisperBusy = true;
		RunDetached(WhisperPartialAsync(snapshot, takeGen), "whisper partial");
	}

	private async Task WhisperPartialAsync(float[] snap, int gen)
	{
		string? text;
		try { text = await _local.TranscribeAsync(snap); }
		finally { _whisperBusy = false; }
		if (gen != _whisperGen) return;
		if (string.IsNullOrEmpty(text)) return;
		DisplayPartial(text!);
	}

	/// <summary>
	/// Mirrors the display logic of HandleRecognizerResult. The silence timer is armed by voiced
	/// frames in HandleFrame instead.
	/// </summary>
	private void DisplayPartial(string text)
	{
		_currentUtterance = text;
		if (IsCapturingQuestion)
		{
			var prefix = _captureSegments.Count == 0 ? "" : string.Join(" ", _captureSegments) + " ";
			LiveTranscript = prefix + text;
			StatusText = Tr("识别中…", "Capturing…");
		}
		else if (AutoCommitEnabled)
		{
			LiveTranscript = text;
			StatusText = Tr("听取中…", "Listening…");
		}
		else
		{
			LiveTranscript = text;
			StatusText = Tr("待命（点识别问题再截题）", "Idle — tap Capture Q");
		}
	}

	private void WhisperFinalizeSegment()
	{
		// The buffer is taken whole and a new generation begins. Chunks of 8000 samples or fewer
		// (0.5 s) are dropped.
		var chunk = _whisperSamples.ToArray();
		_whisperSamples.Clear();
		_whisperGen++;
		_currentUtterance = "";
		if (chunk.Length <= QuestionListenerConstants.WhisperMinCommitSamples) return;
		// The task is stored before it is detached, so a finish can wait for it.
		RunDetached(_whisperSegment = WhisperFinalizeAsync(chunk), "whisper finalize");
	}

	private async Task WhisperFinalizeAsync(float[] snap)
	{
		var text = await _local.TranscribeAsync(snap);
		if (string.IsNullOrEmpty(text)) return;
		// Chunks never overlap because the buffer is cleared when taken, so the text is appended
		// without overlap merging.
		_captureSegments.Add(text!);
		if (IsCapturingQuestion) LiveTranscript = string.Join(" ", _captureSegments);
	}

	private void WhisperCommit()
	{
		if (_paused)
		{
			_whisperSamples.Clear();
			_whisperGen++;
			_currentUtterance = "";
			LiveTranscript = "";
			return;
		}
		if (!AutoCommitEnabled)
		{
			// With auto-commit off, a commit only rolls a capture segment.
			if (IsCapturingQuestion) WhisperFinalizeSegment();
			_currentUtterance = "";
			return;
		}
		_silenceTimer?.Dispose();
		_silenceTimer = null;
		var chunk = _whisperSamples.ToArray();
		_whisperSamples.Clear();
		_whisperGen++;
		_currentUtterance = "";
		LiveTranscript = "";
		// An auto-commit needs more than 12000 samples (0.75 s). The cancelled silence timer is
		// re-armed by the next voiced frame.
		if (chunk.Length <= QuestionListenerConstants.WhisperMinPartialSamples) return;
		RunDetached(WhisperCommitAsync(chunk), "whisper commit");
	}

	private async Task WhisperCommitAsync(float[] snap)
	{
		var text = await _local.TranscribeAsync(snap);
		// A missing or short transcription (under 8 text elements) is not enqueued.
		if (text is null || CharCount(text) < QuestionListenerConstants.AutoCommitMinChars)
		{
			StatusText = Tr("听取中…", "Listening…");
			return;
		}
		LastQuestion = text;
		StatusText = Tr("已入队，继续听下一题…", "Queued — listening for next…");
		_log.Write($"{LogTag} enqueue Q(whisper) chars={text.Length}");
		OnUtteranceReady?.Invoke(text);
	}

	#endregion

	#region Helpers

	/// <summary>
	/// Counts text elements rather than UTF-16 units, so "你好" counts 2 and "hi there" counts 8,
	/// space included.
	/// </summary>
	private static int CharCount(string s) => new StringInfo(s).LengthInTextElements;

	/// <summary>
	/// Only the repeating and silence timers are disposed here. Stop disposes the start, reconnect
	/// and error-restart handles itself.
	/// </summary>
	private void TeardownTimers()
	{
		_silenceTimer?.Dispose(); _silenceTimer = null;
		_rotateTimer?.Dispose(); _rotateTimer = null;
		_watchdogTimer?.Dispose(); _watchdogTimer = null;
		_whisperPartialTimer?.Dispose(); _whisperPartialTimer = null;
	}

	/// <summary>Detach a Task and log (not swallow) faults.</summary>
	private void RunDetached(Task task, string what) =>
		task.ContinueWith(t => _log.Write($"{LogTag} {what} failed: {t.Exception?.GetBaseException().Message}"),
			TaskContinuationOptions.OnlyOnFaulted);

	#endregion
}

/// <summary>All tunable constants, kept together.</summary>
public static class QuestionListenerConstants
{
	public static readonly TimeSpan StreamReconnectDelay = TimeSpan.FromSeconds(1.2);
	public static readonly TimeSpan StartRetryDelay = TimeSpan.FromSeconds(3);
	public static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(8);
	public static readonly TimeSpan WatchdogRestartDelay = TimeSpan.FromSeconds(0.2);
	public static readonly TimeSpan ResumeRestartDelay = TimeSpan.FromSeconds(0.2);
	public static readonly TimeSpan RecognitionErrorRestartDelay = TimeSpan.FromSeconds(0.4);
	public static readonly TimeSpan RecognitionRebuildMinInterval = TimeSpan.FromSeconds(2);
	public static readonly TimeSpan IgnoreStaleResultsWindow = TimeSpan.FromSeconds(0.55);
	public static readonly TimeSpan RecognitionRotateInterval = TimeSpan.FromSeconds(40);
	public static readonly TimeSpan AutoCommitSilenceGap = TimeSpan.FromSeconds(2.8);
	public static readonly TimeSpan CaptureLookback = TimeSpan.FromSeconds(5);
	public static readonly TimeSpan SnapshotWindow = TimeSpan.FromSeconds(15);

	public const int AutoCommitMinChars = 8;
	public static readonly TimeSpan WhisperPartialInterval = TimeSpan.FromSeconds(2.5);
	/// <summary>
	/// Every sample count below is measured at this rate, so 16000 samples equal 1 s.
	/// </summary>
	public const int WhisperRate = 16000;
	public const int WhisperMinCommitSamples = 8000;
	public const int WhisperMinPartialSamples = 12000;
	public const int WhisperPartialWindowSamples = 192000;
	public const int WhisperCaptureRollSamples = 640000;
	public const int WhisperAutoForceCommitSamples = 960000;
	public const int WhisperIdleTrimAtSamples = 400000;
	public const int WhisperIdleKeepSamples = 320000;
	public const float VoiceLevelThreshold = 0.03f;
	public const double SegmentOverlapRatio = 0.7;
	public const int SegmentMinChars = 2;
	public const string LogModule = "[MeetingAudio]";
}
