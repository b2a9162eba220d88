/*
 * Immutable records snapshot a panel offset, the orchestrator's answer text and session flags, and
 * the listening state; they compare by value and change only through with-copies.
 */
namespace DradaVo.Core.Contracts;

public sealed record PanelOffset(double X, double Y);

public sealed record OrchestratorState(
    string AnswerText,
    string ScreenshotAnswerText,
    string QaHistoryText,
    string CurrentGeneratingAnswer,
    bool IsAnalyzing,
    bool IsScreenshotAnalyzing,
    bool IsHiddenByUser,
    bool ClickThroughEnabled,
    bool UseSecondaryDisplay,
    string LiveSupplementNote,
    bool IsSessionPaused,
    bool IsCapturingQuestion,
    int PendingScreenshotCount,
    bool ShowPreInterview);

/// <summary>
/// No field here is validated, and Level has no enforced range.
/// </summary>
public sealed record ListeningState(
    bool IsRunning,
    bool IsCapturingQuestion,
    string LiveTranscript,
    string LastQuestion,
    string StatusText,
    float Level);
