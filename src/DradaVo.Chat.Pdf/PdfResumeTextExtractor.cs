/*
 * Extracts resume text from PDF bytes by two separate routes: reading the text layer through the
 * injected reader, or rendering pages and recognizing each one with OCR. Each route catches its
 * own failures, logs only the exception type name, and degrades to null or an empty string instead
 * of throwing.
 */
using DradaVo.Core.Chat;
using DradaVo.Core.Contracts;

namespace DradaVo.Chat.Pdf;

/// <summary>
/// 简历 PDF 文本提取双路径（<see cref="IPdfTextExtractor"/> 实现）。
/// <list type="bullet">
/// <item>用户主流：WPS/Word 导出=文字层（PdfPig 抽）;微信截图/扫描件=无文字层→OCR。</item>
/// <item>双路组合是 UI 层职责；本类给各自算法，调用方在 <see cref="ExtractTextLayer"/> 返 null 时自调 <see cref="OcrAsync"/>。</item>
/// <item>非简历 PDF 进来不应崩：解析异常吞 ⇒ null / ""。</item>
/// </list>
/// <para>组件构造注入（<see cref="IPdfTextLayerReader"/> / <see cref="IPdfPageRasterizer"/> / <see cref="IOcrTextRecognizer"/>）
/// 便于测试替身；装配用 <see cref="ServiceCollectionExtensions.AddPdfResumeImport"/>。</para>
/// </summary>
public sealed class PdfResumeTextExtractor : IPdfTextExtractor
{
    private readonly IPdfTextLayerReader _textLayer;
    private readonly IPdfPageRasterizer _rasterizer;
    private readonly IOcrTextRecognizer _ocr;
    private readonly ILogSink _log;

    public PdfResumeTextExtractor(IPdfTextLayerReader textLayer, IPdfPageRasterizer rasterizer, IOcrTextRecognizer ocr, ILogSink? log = null)
    {
        _textLayer = textLayer;
        _rasterizer = rasterizer;
        _ocr = ocr;
        // A missing sink is replaced with the no-op sink, so logging needs no null checks.
        _log = log ?? NullLogSink.Instance;
    }

    public string? ExtractTextLayer(ReadOnlyMemory<byte> pdf)
    {
        try
        {
            var text = _textLayer.Read(pdf);
            // Whitespace-only text counts as no text layer, so a blank layer returns null just as
            // a failure does.
            if (string.IsNullOrWhiteSpace(text)) return null;
            return text;
        }
        catch (Exception ex)
        {
            _log.Write($"[SelviDex] pdf text layer failed: {ex.GetType().Name}");
            return null;
        }
    }

    public async Task<string> OcrAsync(ReadOnlyMemory<byte> pdf, int maxPages)
    {
        IReadOnlyList<ReadOnlyMemory<byte>> pages;
        try
        {
            pages = await _rasterizer.RenderAsync(pdf, maxPages, ChatConstants.PdfOcrScale).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Write($"[SelviDex] pdf render failed: {ex.GetType().Name}");
            // A rendering failure ends the whole route with an empty string, and no page is
            // recognized.
            return "";
        }

        var chunks = new List<string>();
        for (var i = 0; i < pages.Count; i++)
        {
            string text;
            try
            {
                text = await _ocr.RecognizeAsync(pages[i]).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Write($"[SelviDex] ocr page {i + 1} failed: {ex.GetType().Name}");
                // One failing page is skipped so the other pages still contribute. For example,
                // with three pages where page 2 fails, pages 1 and 3 are joined by a newline.
                continue;
            }

            if (text.Length > 0) chunks.Add(text);
        }
        _log.Write($"[SelviDex] pdf ocr {pages.Count} page(s) → {chunks.Count} non-empty");
        return string.Join("\n", chunks).Trim();
    }
}
