/*
 * Reads a PDF's embedded text with PdfPig, joining the non-blank page texts in page order and
 * returning null when nothing remains.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace DradaVo.Chat.Pdf;

/// <summary>
/// 纯托管文字层读取（PdfPig）。
/// <para>开 <c>UseLenientParsing</c>；解析异常不在此吞，由调用方捕获 ⇒ null ⇒ 上层 OCR 兜底。</para>
/// </summary>
public sealed class PdfPigTextLayerReader : IPdfTextLayerReader
{
    public string? Read(ReadOnlyMemory<byte> pdf)
    {
        // Lenient parsing tolerates malformed files, but parse errors still propagate to the
        // caller.
        var options = new ParsingOptions { UseLenientParsing = true };
        // PdfPig 不接 ReadOnlyMemory<byte>，难免复制一次
        using var doc = PdfDocument.Open(pdf.ToArray(), options);
        var pages = new List<string>();
        foreach (var page in doc.GetPages())
        {
            var text = ContentOrderTextExtractor.GetText(page);
            // Blank pages are dropped so they add no empty lines between pages.
            if (!string.IsNullOrWhiteSpace(text)) pages.Add(text);
        }

        var joined = string.Join("\n", pages).Trim();
        return joined.Length == 0 ? null : joined;
    }
}
