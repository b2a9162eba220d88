using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DradaVo.Core.Contracts;
using DradaVo.Core.Realtime;

namespace DradaVo.Core.Orchestration;

/// <summary>
///     The centre of the app: a heard question is queued, questions are answered one at a time
///     through the AI, the answers stream into the answer text and the session history; the panels,
///     the listener and the licence events are driven from here. State changes only on the poster
///     (the UI thread) and each change raises Changed.
/// </summary>
public sealed class Orchestrator : IUiCommands, IOrchestratorState
{
    /// <summary>
    ///     The answer window's text is capped like everything shown (80k UTF-16 units).
    /// </summary>
    public const int TranscriptCap = 80_000;

    /// <summary>
    ///     Several screenshots are stacked into one image at most this wide and this tall.
    /// </summary>
    public const int StackMaxWidth = 1280;

    public const int StackMaxHeight = 4096;

    public const double StackQuality = 0.7;

    private readonly IQuestionListener _listener;
    private readonly IQuestionCaptureOutcome _outcome;
    private readonly IAIChat _chat;
    private readonly IScreenCapture _screen;
    private readonly IImageRecompressor _images;
    private readonly IInterviewSessionStore _session;
    private readonly IPanelHost _panels;
    private readonly ILanguagePreferences _lang;
    private readonly ILicenseService _license;
    private readonly ISessionSettlement _settlement;
    private readonly ITranscribeSession _transcribe;
    private readonly ILogSink _log;
    private readonly Action<Action> _post;
    private readonly Queue<string> _queue = new();
    private readonly HashSet<PanelRole> _open = new();
    private readonly List<ReadOnlyMemory<byte>> _shots = new();
    private (string Question, int Index)? _inFlight;
    private int _nextIndex = 1;

    public Orchestrator(IQuestionListener listener, IQuestionCaptureOutcome outcome, IAIChat chat,
        IScreenCapture screen, IImageRecompressor images, IInterviewSessionStore session, IPanelHost panels,
        ILanguagePreferences lang, ILicenseService license, ISessionSettlement settlement, ITranscribeSession transcribe, ILogSink log,
        Action<Action> post)
    {
        _screen = screen;
        _images = images;
        _listener = listener;
        _outcome = outcome;
        _chat = chat;
        _session = session;
        _panels = panels;
        _lang = lang;
        _license = license;
        _settlement = settlement;
        _transcribe = transcribe;
        _log = log;
        _post = post;
        _listener.PropertyChanged += (_, _) => _post(MirrorListener);
        _listener.OnUtteranceReady += question => _post(() => Ask(question));
        license.LicenseExpired += OnLicenseExpired;
        license.LicenseForceQuit += ForceQuit;
    }

    public OrchestratorState Current { get; private set; } =
        new("", "", "", "", false, false, false, false, false, "", false, false, 0, ShowPreInterview: true);

    public ListeningState Listening { get; private set; } = new(false, false, "", "", "", 0f);

    public event Action? Changed;

    /// <summary>
    ///     The app quits when this fires (after a force quit).
    /// </summary>
    public event Action? QuitRequested;

    public IOrchestratorState State => this;

    // ---- panels ----

    /// <summary>
    ///     The first panels: the login page without a licence, else what follows a login.
    /// </summary>
    public void Start(bool licensed)
    {
        if (licensed) ShowAfterLogin();
        else Open(PanelRole.Login);
    }

    public void DidLogin()
    {
        Close(PanelRole.Login);
        ShowAfterLogin();
    }

    public void FinishPreInterview()
    {
        Set(Current with { ShowPreInterview = false });
        Close(PanelRole.PreInterview);
        Open(PanelRole.Toolbar);
        Open(PanelRole.Answer);
    }

    public void DismissPanel(PanelRole role) => Close(role);

    public void ShowHistory() => Open(PanelRole.History);

    public void ShowSettings() => Open(PanelRole.Settings);

    /// <summary>
    ///     Hides every open panel, or shows them again.
    /// </summary>
    public void ToggleHidden()
    {
        var hidden = !Current.IsHiddenByUser;
        Set(Current with { IsHiddenByUser = hidden });
        foreach (var role in _open)
        {
            if (hidden) _panels.Hide(role);
            else _panels.Show(role);
        }
    }

    public void ToggleClickThrough()
    {
        Set(Current with { ClickThroughEnabled = !Current.ClickThroughEnabled });
        _panels.SetClickThrough(Current.ClickThroughEnabled);
    }

    public void SetUseSecondaryDisplay(bool secondary)
    {
        Set(Current with { UseSecondaryDisplay = secondary });
        _panels.UseSecondaryDisplay(secondary);
    }

    /// <summary>
    ///     Behind the licence the session is kept alive by the heartbeat, and a realtime settlement the
    ///     server refused before is sent again.
    /// </summary>
    private void ShowAfterLogin()
    {
        _license.StartHeartbeat(immediate: false);
        _transcribe.SettlePendingIfNeeded();
        if (Current.ShowPreInterview)
        {
            Open(PanelRole.PreInterview);
            return;
        }
        Open(PanelRole.Toolbar);
        Open(PanelRole.Answer);
    }

    private void Open(PanelRole role)
    {
        _open.Add(role);
        if (!Current.IsHiddenByUser) _panels.Show(role);
    }

    private void Close(PanelRole role)
    {
        _open.Remove(role);
        _panels.Hide(role);
    }

    // ---- licence ----

    private void OnLicenseExpired()
    {
        _log.Write("[Orchestrator] 授权失效 → 回到登录");
        _listener.Stop();
        foreach (var role in new List<PanelRole>(_open)) Close(role);
        Open(PanelRole.Login);
    }

    public void ForceQuit()
    {
        _log.Write("[Orchestrator] 强制退出：先结算实时会话");
        _listener.Stop();
        _settlement.SettleBlocking(RealtimeConstants.SettleTimeoutForceQuit);
        QuitRequested?.Invoke();
    }

    // ---- listening ----

    /// <summary>
    ///     Starts listening with auto-answer, or stops it.
    /// </summary>
    public void ToggleListening()
    {
        if (Listening.IsRunning)
        {
            _listener.AutoCommitEnabled = false;
            _listener.Stop();
            return;
        }
        _listener.AutoCommitEnabled = true;
        _listener.Start(TimeSpan.Zero);
    }

    /// <summary>
    ///     One press starts capturing a question, the next finishes it and answers it.
    /// </summary>
    public async Task CaptureQuestionAsync()
    {
        if (!_listener.IsCapturingQuestion)
        {
            _listener.StartQuestionCapture();
            return;
        }
        var question = await _listener.FinishQuestionCaptureAsync();
        var gotQuestion = !string.IsNullOrWhiteSpace(question);
        _outcome.ReportCaptureOutcome(gotQuestion);
        if (gotQuestion) Ask(question!);
    }

    public void TogglePause()
    {
        if (Current.IsSessionPaused) _listener.ResumeRecognition();
        else _listener.PauseRecognitionKeepingStream();
        Set(Current with { IsSessionPaused = !Current.IsSessionPaused });
    }

    /// <summary>
    ///     The analyze key: screenshots waiting are analysed; otherwise it captures a question.
    /// </summary>
    public Task AnalyzeAsync() => _shots.Count > 0 ? AnalyzeScreenshotsAsync() : CaptureQuestionAsync();

    // ---- screenshots ----

    /// <summary>
    ///     Adds a screenshot of the screen to those waiting to be analysed.
    /// </summary>
    public void CaptureScreenshot()
    {
        if (_screen.CaptureJpeg() is not { } shot)
        {
            _log.Write("[Orchestrator] 截屏失败");
            return;
        }
        _shots.Add(shot);
        Set(Current with { PendingScreenshotCount = _shots.Count });
    }

    /// <summary>
    ///     Sends the screenshots waiting, one image or several stacked into one, and shows the answer.
    /// </summary>
    private async Task AnalyzeScreenshotsAsync()
    {
        if (Current.IsScreenshotAnalyzing) return;
        var shots = _shots.ToList();
        _shots.Clear();
        var image = shots[0];
        if (shots.Count > 1 && !_images.TryComposeVertically(shots, StackMaxWidth, StackMaxHeight, StackQuality, out image, out var error))
            _log.Write("[Orchestrator] 截图竖拼未完成：" + error);
        if (image.IsEmpty) image = shots[0];
        Set(Current with { IsScreenshotAnalyzing = true, PendingScreenshotCount = 0, ScreenshotAnswerText = "" });

        string answer;
        try
        {
            var result = await _chat.AnalyzeScreenshotAsync(image, null, Current.LiveSupplementNote,
                partial => _post(() => { if (Current.IsScreenshotAnalyzing) Set(Current with { ScreenshotAnswerText = partial }); }));
            answer = result.Answer;
        }
        catch (Exception ex)
        {
            _log.Write($"[Orchestrator] 截图分析失败：{ex.GetType().Name}");
            answer = Texts.Failed(_lang.UiLanguage, ex.Message);
        }
        Set(Current with { IsScreenshotAnalyzing = false, ScreenshotAnswerText = answer });
    }

    private void MirrorListener()
    {
        Listening = new ListeningState(_listener.IsRunning, _listener.IsCapturingQuestion, _listener.LiveTranscript,
            _listener.LastQuestion, _listener.StatusText, _listener.Level);
        if (!Set(Current with { IsCapturingQuestion = _listener.IsCapturingQuestion })) Changed?.Invoke();
    }

    // ---- answering ----

    /// <summary>
    ///     Queues a question; questions are answered one at a time, in order.
    /// </summary>
    public void Ask(string question)
    {
        question = question.Trim();
        if (question.Length == 0) return;
        _queue.Enqueue(question);
        Recompose();
        if (!Current.IsAnalyzing) _ = AnswerQueueAsync();
    }

    private async Task AnswerQueueAsync()
    {
        while (_queue.Count > 0)
        {
            var question = _queue.Dequeue();
            var index = _nextIndex++;
            _inFlight = (question, index);
            Set(Current with { IsAnalyzing = true, CurrentGeneratingAnswer = "" });
            Recompose();

            string answer;
            try
            {
                var result = await _chat.AnalyzeInterviewTextAsync(question, Current.LiveSupplementNote,
                    partial => _post(() => ShowPartial(index, partial)));
                answer = result.Answer;
                _session.RecordTurn(index, question, answer);
            }
            catch (Exception ex)
            {
                _log.Write($"[Orchestrator] 第 {index} 题回答失败：{ex.GetType().Name}");
                answer = Texts.Failed(_lang.UiLanguage, ex.Message);
            }

            _inFlight = null;
            Set(Current with
            {
                CurrentGeneratingAnswer = "",
                QaHistoryText = AnswerComposer.AppendHistory(Current.QaHistoryText, AnswerComposer.FormatQABlock(index, question, answer), TranscriptCap),
            });
            Recompose();
        }
        Set(Current with { IsAnalyzing = false });
    }

    private void ShowPartial(int index, string partial)
    {
        // A late partial of a question already answered is dropped.
        if (_inFlight?.Index != index) return;
        Set(Current with { CurrentGeneratingAnswer = partial });
        Recompose();
    }

    private void Recompose()
    {
        Set(Current with
        {
            AnswerText = AnswerComposer.Compose(_lang.UiLanguage, Current.QaHistoryText, [.. _queue], _inFlight?.Question,
                _inFlight?.Index, null, Current.CurrentGeneratingAnswer, TranscriptCap),
        });
    }

    /// <summary>
    ///     Replaces the state and raises Changed; false when nothing changed.
    /// </summary>
    private bool Set(OrchestratorState next)
    {
        if (next == Current) return false;
        Current = next;
        Changed?.Invoke();
        return true;
    }
}
