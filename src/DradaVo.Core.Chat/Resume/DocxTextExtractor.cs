/*
 * Extracts plain text from a DOCX byte array. It opens the bytes as a zip and reads
 * word/document.xml as UTF-8. Paragraph ends and tabs become \n and \t, every tag is stripped, and
 * four entities are decoded.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace DradaVo.Core.Chat.Resume;

/// <summary>docx 纯文本提取：读取 word/document.xml，段落转换行、制表符转 \t，去掉标签并反转义常见实体。</summary>
public static class DocxTextExtractor
{
    /// <summary>
    /// Matches from any '&lt;' to the next '&gt;', so attributes are removed together with tag
    /// names.
    /// </summary>
    private static readonly Regex TagRegex = new("<[^>]+>", RegexOptions.Compiled);

    /// <summary>抽取纯文本；缺少 word/document.xml 时抛 <see cref="InvalidDataException"/>。</summary>
    public static string Extract(byte[] docx)
    {
        using var ms = new MemoryStream(docx, writable: false);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        string xml;
        using (var stream = (zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("DOCX 解压失败")).Open())
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            xml = reader.ReadToEnd();
        }

        // Must run before tag stripping, which would erase these markers. Only the exact
        // self-closing form <w:tab/> becomes a tab.
        var t = xml.Replace("</w:p>", "\n", StringComparison.Ordinal).Replace("<w:tab/>", "\t", StringComparison.Ordinal);
        t = TagRegex.Replace(t, "");
        // "&amp;" is decoded last so "&amp;lt;" ends as a literal "&lt;" instead of "<".
        t = t.Replace("&lt;", "<", StringComparison.Ordinal).Replace("&gt;", ">", StringComparison.Ordinal)
            .Replace("&amp;", "&", StringComparison.Ordinal).Replace("&#160;", " ", StringComparison.Ordinal);
        return t.Trim();
    }
}
