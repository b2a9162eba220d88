using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace DradaVo.Core.Contracts;

/// <summary>
/// Answers in the candidate's voice. onPartial gets the growing answer text while it streams.
/// </summary>
public interface IAIChat
{
    /// <summary>True when a gateway key or an own key can be used.</summary>
    bool IsConfigured { get; }

    Task<AnalyzeResult> AnalyzeScreenshotAsync(ReadOnlyMemory<byte> imageJpeg, string? language, string? liveNote, Action<string>? onPartial = null);

    Task<AnalyzeResult> AnalyzeInterviewTextAsync(string transcript, string? liveNote, Action<string>? onPartial = null);

    Task<string> PolishResumeTextAsync(string raw);
}

/// <summary>
/// The analyses of IAIChat with a CancellationToken.
/// </summary>
public interface ICancellableAnalysis
{
    Task<AnalyzeResult> AnalyzeScreenshotAsync(ReadOnlyMemory<byte> imageJpeg, string? language, string? liveNote, Action<string>? onPartial, CancellationToken ct);

    Task<AnalyzeResult> AnalyzeInterviewTextAsync(string transcript, string? liveNote, Action<string>? onPartial, CancellationToken ct);
}

/// <summary>
/// Target company, role, premise and résumé. Raises PropertyChanged for State on every change.
/// </summary>
public interface IInterviewContextStore : INotifyPropertyChanged
{
    InterviewContextState State { get; }

    void SetTargetCompany(string value);

    void SetTargetRole(string value);

    void SetInterviewPremise(string value);

    void SetCodingLanguage(string value);

    string PromptContextBlock(AppLang lang);

    /// <summary>Picks a file and imports it; the text says how it went.</summary>
    Task<string> ImportResumeAsync();

    void ClearResume();
}

/// <summary>
/// The turns of this interview and the recent local history (newest first). Raises
/// PropertyChanged for Turns and LocalHistory when a turn is recorded.
/// </summary>
public interface IInterviewSessionStore : INotifyPropertyChanged
{
    IReadOnlyList<Turn> LocalHistory { get; }

    string ContextBlockForAI(bool includeActiveCode = true);

    void RecordTurn(int index, string question, string answer);
}

/// <summary>
/// The extracted résumé text. WriteText returns an error text, or null on success.
/// </summary>
public interface IResumeStore
{
    bool Exists { get; }

    string? ReadText();

    string? WriteText(string text);

    void Delete();
}

public interface IFilePicker
{
    /// <summary>Null when the user cancels.</summary>
    Task<PickedFile?> PickResumeAsync();
}

public interface IPdfTextExtractor
{
    /// <summary>Null when the PDF has no usable text layer.</summary>
    string? ExtractTextLayer(ReadOnlyMemory<byte> pdf);

    Task<string> OcrAsync(ReadOnlyMemory<byte> pdf, int maxPages);
}

/// <summary>
/// Re-encodes images as JPEG. On failure result holds the input bytes and error says why.
/// </summary>
public interface IImageRecompressor
{
    bool TryRecompress(ReadOnlyMemory<byte> image, int maxSide, double quality, out ReadOnlyMemory<byte> result, out string error);

    /// <summary>Stacks up to four images top to bottom into one JPEG; on failure result holds the first.</summary>
    bool TryComposeVertically(IReadOnlyList<ReadOnlyMemory<byte>> images, int maxWidth, int maxTotalHeight, double quality,
                              out ReadOnlyMemory<byte> result, out string error);
}

/// <summary>
/// A screenshot of the main display as JPEG; null when the screen cannot be captured.
/// </summary>
public interface IScreenCapture
{
    byte[]? CaptureJpeg();
}

/// <summary>
/// The global hotkeys: Reapply registers the chords from the settings again; a chord that could
/// not be registered has its reason. Changed fires after each registration.
/// </summary>
public interface IHotkeyStatus
{
    string? FailureOf(string chord);

    void Reapply();

    event Action? Changed;
}

/// <summary>
/// Interface, listening and answer languages.
/// </summary>
public interface ILanguagePreferences
{
    AppLang UiLanguage { get; set; }

    AppLang ListenLanguage { get; set; }

    AppLang ResponseLanguage { get; set; }

    event Action<AppLang>? OnListenLanguageChanged;
}

public interface IUiLanguageObservable
{
    event Action<AppLang>? OnUiLanguageChanged;
}
