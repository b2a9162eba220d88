/*
 * Recognizes text in one page image with Windows OCR, returning an empty string when not running
 * on Windows or when no engine can be created. The engine is resolved once, on the first
 * recognition call. It matches the preferred language tags against the installed recognizer
 * languages through OcrLanguagePicker and falls back to the user profile languages. The result,
 * even when null, is cached in shared fields for all later calls. Each call copies the image bytes
 * into an in-memory stream, decodes them to a bitmap and runs the engine.
 */
using DradaVo.Core.Chat;
using DradaVo.Core.Contracts;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace DradaVo.Chat.Pdf;

/// <summary>
/// WinRT 内置 OCR（无需下载模型，双路 PDF 文本提取路②）。
/// <para>非 Windows 环境 <see cref="RecognizeAsync"/> 返空串不抛（让上层 graceful 退化）。</para>
/// <para>语言：按 <see cref="ChatConstants.OcrLanguages"/> 偏好 + <see cref="OcrEngine.AvailableRecognizerLanguages"/>
/// 探测挑识别器，无匹配回落 <c>TryCreateFromUserProfileLanguages</c>。</para>
/// </summary>
public sealed class WindowsOcrTextRecognizer : IOcrTextRecognizer
{
    private readonly IReadOnlyList<string> _preferred;
    private readonly ILogSink _log;
    /// <summary>
    /// Held as object and cast back to OcrEngine on cached calls; null after resolution means there
    /// is no engine.
    /// </summary>
    private object? _engine;
    /// <summary>
    /// Set before the engine is built, so resolution, including its logging, happens at most once
    /// per instance.
    /// </summary>
    private bool _engineResolved;

    /// <param name="preferredLanguages">识别器语言偏好（有序），null 用 <see cref="ChatConstants.OcrLanguages"/>；真机探测会选第一个可用的。</param>
    public WindowsOcrTextRecognizer(IReadOnlyList<string>? preferredLanguages = null, ILogSink? log = null)
    {
        _preferred = preferredLanguages ?? ChatConstants.OcrLanguages;
        _log = log ?? NullLogSink.Instance;
    }

    /// <inheritdoc />
    public async Task<string> RecognizeAsync(ReadOnlyMemory<byte> pageImage)
    {
        if (!OperatingSystem.IsWindows()) return "";
        return await RecognizeOnWindowsAsync(pageImage).ConfigureAwait(false);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
    private async Task<string> RecognizeOnWindowsAsync(ReadOnlyMemory<byte> pageImage)
    {
        var engine = ResolveEngine();
        if (engine is null) return "";   // 无可用 OCR 语言/引擎，上层 graceful 退化

        using var ms = new InMemoryRandomAccessStream();
        using var writer = new DataWriter(ms);
        writer.WriteBytes(pageImage.ToArray()); // 接口用 ReadOnlyMemory<byte>，难免复制一次
        await writer.StoreAsync();
        await writer.FlushAsync();
        // Detaching keeps the stream open when the writer is disposed, and the seek rewinds the
        // stream so the decoder reads from the start.
        writer.DetachStream();
        ms.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(ms);
        using var bmp = await decoder.GetSoftwareBitmapAsync();
        var result = await engine.RecognizeAsync(bmp);
        return result.Text ?? "";
    }

    /// <summary>按偏好探测可用 OCR 识别器语言（首次调用后缓存）。匹配规则见 <see cref="OcrLanguagePicker"/>
    /// （纯内存可测）；<c>AvailableRecognizerLanguages</c> 属 WinRT OCR，Windows-only。</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
    private OcrEngine? ResolveEngine()
    {
        if (_engineResolved) return _engine as OcrEngine;
        _engineResolved = true;

        var available = OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList();
        var chosen = OcrLanguagePicker.Pick(_preferred, available);

        // An engine is tried only for a picked tag, and TryCreateFromLanguage can still return
        // null.
        OcrEngine? engine = chosen is not null
            ? OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(chosen))
            : null;

        if (engine is null)
        {
            // 命名匹配无果 → 回落系统用户语言；进日志让现场能区分。
            engine = OcrEngine.TryCreateFromUserProfileLanguages();
            _log.Write($"[SelviDex] ocr language {chosen ?? "(none matched)"} unavailable, " +
                       $"fallback to user profile: {engine?.RecognizerLanguage.LanguageTag ?? "none"}");
        }
        else
        {
            _log.Write($"[SelviDex] ocr language = {chosen}（可选：{string.Join(",", available)}）");
        }

        _engine = engine;
        return engine;
    }
}
