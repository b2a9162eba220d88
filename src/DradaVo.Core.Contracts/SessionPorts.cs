using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace DradaVo.Core.Contracts;

/// <summary>
/// Opens and settles realtime transcription sessions; one per session.
/// </summary>
public interface ITranscribeSession
{
    Task<RealtimeCredential> CreateSessionAsync(AppLang language);

    /// <summary>Settles the seconds used; onDone runs once, whatever the outcome.</summary>
    void EndSession(string sessionId, int secondsUsed, Action? onDone = null);

    /// <summary>Retries a settlement that did not land earlier.</summary>
    void SettlePendingIfNeeded();
}

/// <summary>
/// The cloud realtime transcription channel. Notifies State, LiveTranscript and FinalTranscript.
/// </summary>
public interface IRealtimeTranscribe : INotifyPropertyChanged
{
    RealtimeState State { get; }

    string LiveTranscript { get; }

    string FinalTranscript { get; }

    Task StartAsync(AppLang language);

    /// <summary>Begins a new turn; audio of earlier turns no longer counts.</summary>
    void StartTurn();

    /// <summary>One frame of 24 kHz mono 16-bit little-endian PCM.</summary>
    void AppendPcm16(ReadOnlyMemory<byte> frame);

    /// <summary>Commits the turn and waits for its transcript; null sends the caller to the local path.</summary>
    Task<string?> FinishCurrentTurnAsync(int waitForFinalMs = 3000);

    void CancelTurn();

    void Stop();
}

/// <summary>
/// Turns the meeting's speaker audio into question text. Notifies every property.
/// </summary>
public interface IQuestionListener : INotifyPropertyChanged
{
    bool IsRunning { get; }

    bool IsCapturingQuestion { get; }

    string LiveTranscript { get; }

    string LastQuestion { get; }

    string StatusText { get; }

    float Level { get; }

    /// <summary>When on, a question is committed after a silence gap and raised as OnUtteranceReady.</summary>
    bool AutoCommitEnabled { get; set; }

    event Action<string>? OnUtteranceReady;

    void Start(TimeSpan delay);

    void Stop();

    void StartQuestionCapture();

    Task<string?> FinishQuestionCaptureAsync();

    void PauseRecognitionKeepingStream();

    void ResumeRecognition();
}

public interface IQuestionCaptureOutcome
{
    /// <summary>Says whether the finished capture produced a question.</summary>
    void ReportCaptureOutcome(bool gotQuestion);
}

/// <summary>
/// What the orchestrator is doing, and it notifies: Changed fires after every change, on the UI
/// thread. Taken from IUiCommands.State.
/// </summary>
public interface IOrchestratorState
{
    OrchestratorState Current { get; }

    ListeningState Listening { get; }

    event Action? Changed;
}

/// <summary>
/// What the pages ask of the orchestrator.
/// </summary>
public interface IUiCommands
{
    IOrchestratorState State { get; }

    void DidLogin();

    /// <summary>Settles the realtime session and quits the app.</summary>
    void ForceQuit();

    void DismissPanel(PanelRole role);

    void FinishPreInterview();

    /// <summary>Moves the toolbar and the answer panel to a secondary display, or back.</summary>
    void SetUseSecondaryDisplay(bool secondary);

    /// <summary>Asks a typed question, as a heard one is asked; an empty one asks nothing.</summary>
    void Ask(string question);
}
