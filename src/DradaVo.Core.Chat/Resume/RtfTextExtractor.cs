using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DradaVo.Core.Chat.Resume;

/// <summary>
/// 轻量 RTF 纯文本提取。
/// <list type="bullet">
///   <item><b>字节缓冲解码</b>：连续的 <c>\'hh</c> 转义字节先缓冲，遇到其它字符时一次解码，
///         多字节序列不会被拆成孤立半字符。</item>
///   <item><b>字体表感知解码</b>：字体表内记录 \fN → \fcharset，解码时按当前字体字符集对应的代码页，
///         无映射时用 \ansicpg（默认 CP1252）；不可用的代码页退 CP1252，无效字节替换为 U+FFFD。</item>
///   <item><b>Unicode 转义</b>：\uN 直接输出，随后按 \uc（默认 1）跳过替代字符。</item>
///   <item>\par/\line 输出换行、\tab 输出制表符；\*、\info、\pict、\colortbl、\stylesheet 组的内容丢弃。</item>
/// </list>
/// </summary>
public static class RtfTextExtractor
{
    /// <summary>
    /// Runs once before the class is first used. Without this registration, GetEncoding would
    /// reject code pages such as 936 or 932, and Flush would land on CP1252.
    /// </summary>
    static RtfTextExtractor()
    {
        // .NET Core 需显式注册 CodePagesEncodingProvider 才能用 GetEncoding(936 等代码页)
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>返回解析出的纯文本（已去首尾空白）。</summary>
    public static string Extract(string rtf)
    {
        var sb = new StringBuilder();
        var bytes = new List<byte>();
        var fontCharsets = new Dictionary<int, int>();   // \f{id} → \fcharset{charset}
        var encodings = new Dictionary<int, Encoding>(); // 代码页 → Encoding 缓存
        // codePage, defaultFont and skipBytes are not saved here, so \ansicpg and \deff stay in
        // force for the whole document once seen.
        var stack = new Stack<(int Font, int SkipCount, bool FontTable, bool Suppressed)>();
        var font = -1;          // 当前字体 id
        var defaultFont = -1;   // \deff 默认字体，\plain 时恢复
        var skipCount = 1;      // \uc：每个 \uN 之后跳过的替代字符数（RTF 规范默认 1）
        var codePage = 1252;    // \ansicpg 文档代码页，RTF 规范默认 CP1252
        var inFontTable = false;
        var suppressed = false; // 当前组内容丢弃
        var skipBytes = 0;      // \uN 之后尚待跳过的替代字符数

        var i = 0;
        while (i < rtf.Length)
        {
            var c = rtf[i];
            // Example: \'d6\'d0 buffers 0xD6 then 0xD0, to be decoded together. If the two
            // characters are not hex, the sequence takes the control-symbol path below and they
            // are emitted as text.
            if (c == '\\' && i + 3 < rtf.Length && rtf[i + 1] == '\'' && byte.TryParse(rtf.AsSpan(i + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var raw))
            {
                // \'hh 转义字节入缓冲，待后续统一解码
                if (!suppressed && !inFontTable)
                {
                    if (skipBytes > 0) skipBytes -= 1;
                    else bytes.Add(raw);
                }
                i += 4;
                continue;
            }

            // Bytes are decoded with the font in effect when they appeared, before a following \f
            // or brace can change it.
            Flush(); // 非转义字符前先提交缓冲字节
            switch (c)
            {
                case '{':
                    // 进入组：保存状态
                    skipBytes = 0;
                    stack.Push((font, skipCount, inFontTable, suppressed)); i++;
                    break;
                case '}':
                    // A stray '}' with an empty stack keeps the current state.
                    if (stack.Count > 0)
                    {
                        var f = stack.Pop();
                        font = f.Font; skipCount = f.SkipCount; inFontTable = f.FontTable; suppressed = f.Suppressed;
                    }
                    skipBytes = 0;
                    i++;
                    break;
                case '\\':
                    i++;
                    if (i >= rtf.Length)
                        break;
                    var next = rtf[i];
                    if (next is '\\' or '{' or '}')
                    {
                        EmitChar(next); i++;
                        break;
                    }
                    // Discarding lasts until the enclosing group's '}' restores the saved flag.
                    if (next == '*') { suppressed = true; i++; break; }
                    if (IsLetter(next))
                    {
                        var nameStart = i;
                        while (i < rtf.Length && IsLetter(rtf[i])) i++;
                        var name = rtf.Substring(nameStart, i - nameStart);
                        var numStart = i;
                        if (i < rtf.Length && rtf[i] == '-') i++;
                        while (i < rtf.Length && rtf[i] is >= '0' and <= '9') i++;
                        // Parameter parsing: \ansicpg936 yields name "ansicpg" and num 936. \b, a
                        // bare '-', or an overflowing number leaves hasNum false.
                        var hasNum = int.TryParse(rtf.AsSpan(numStart, i - numStart), NumberStyles.Integer, CultureInfo.InvariantCulture, out var num);
                        if (i < rtf.Length && rtf[i] == ' ') i++;   // 空格定界符丢弃

                        // \uN 之后的替代字符也可能是控制字，计入跳过数
                        if (!suppressed && !inFontTable && skipBytes > 0) { skipBytes -= 1; continue; }

                        // The flag is cleared only when the '}' closing this group pops the saved
                        // state.
                        if (name == "fonttbl") { inFontTable = true; continue; }

                        // 字体表内：记录 \fN → \fcharset
                        if (inFontTable)
                        {
                            // font tracks the entry being declared, so {\f1\fcharset134 ...}
                            // records 1 → 134. The outer font comes back when the entry's group
                            // closes.
                            if (name == "f" && hasNum) { font = num; }
                            else if (name == "fcharset" && hasNum && font >= 0) { fontCharsets[font] = num; }
                            continue;
                        }
                        if (suppressed) continue;

                        switch (name)
                        {
                            case "ansicpg":
                                if (hasNum && num > 0) codePage = num;
                                break;
                            case "deff":
                                // Also sets the current font, so text before any \f uses the
                                // default font's charset.
                                if (hasNum) { defaultFont = num; font = num; }
                                break;
                            case "f":
                                if (hasNum) font = num;
                                break;
                            case "plain":
                                // If no \deff was seen, font becomes -1. That has no charset
                                // entry, so Flush uses codePage.
                                font = defaultFont;
                                break;
                            case "uc":
                                if (hasNum && num >= 0) skipCount = num;
                                break;
                            case "u":
                                if (hasNum)
                                {
                                    // \uN：直接输出 UTF-16 单元，随后跳过 \uc 个替代字符
                                    sb.Append((char)num);
                                    skipBytes = skipCount;
                                }
                                break;
                            case "line":
                            case "par":
                                EmitChar('\n');
                                break;
                            case "tab":
                                EmitChar('\t');
                                break;
                            case "info":
                            case "pict":
                            case "colortbl":
                            case "stylesheet":
                                // Only the flag is set. Text stays hidden until this group's '}'
                                // restores the saved flag.
                                suppressed = true;
                                break;
                        }
                        continue;
                    }
                    // 控制符号：\~ 不换行空格、\_ 不换行连字符，其它计入跳过数
                    if (next == '~') EmitChar('\u00A0');
                    else if (next == '_') EmitChar('\u2011');
                    else if (!suppressed && !inFontTable && skipBytes > 0) skipBytes -= 1;

                    i++;
                    break;
                default:
                    // Raw CR and LF are source formatting only; line breaks come from \par and
                    // \line.
                    if (c != '\r' && c != '\n') EmitChar(c);
                    i++;
                    break;
            }
        }

        Flush();
        return sb.ToString().Trim();

        void Flush()
        {
            if (bytes.Count == 0) return;
            // Example: font 1 with \fcharset134 decodes as 936. A font without an entry, or a
            // charset CharsetCodePage does not list, uses codePage.
            var targetCharset = fontCharsets.TryGetValue(font, out var charset) ? CharsetCodePage(charset, codePage) : codePage;
            if (!encodings.TryGetValue(targetCharset, out var encoding))
            {
                // 不可用的代码页退 CP1252；无效字节替换为 U+FFFD 而非抛出
                try { encoding = Encoding.GetEncoding(targetCharset, EncoderFallback.ReplacementFallback, new DecoderReplacementFallback("�")); }
                catch (ArgumentException) { encoding = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, new DecoderReplacementFallback("�")); }
                catch (NotSupportedException) { encoding = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, new DecoderReplacementFallback("�")); }
                // Stored under the requested code page, so an unavailable one is resolved to
                // CP1252 only once.
                encodings[targetCharset] = encoding;
            }
            sb.Append(encoding.GetString(bytes.ToArray()));
            bytes.Clear();
        }

        // 输出单个字符：丢弃组与字体表内不输出，待跳过的替代字符先消耗
        void EmitChar(char value)
        {
            if (suppressed || inFontTable) return;
            if (skipBytes > 0) { skipBytes -= 1; return; }
            sb.Append(value);
        }
    }

    private static bool IsLetter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    /// <summary>\fcharset 字符集 → Windows 代码页；未知字符集用文档头代码页。</summary>
    private static int CharsetCodePage(int charset, int headerCodePage) => charset switch
    {
        0 => 1252,  // Western
        128 => 932, // Shift_JIS
        129 => 949, // Hangul
        130 => 1361, // Johab
        134 => 936, // Simplified Chinese
        136 => 950, // Traditional Chinese
        161 => 1253, // Greek
        162 => 1254, // Turkish
        163 => 1258, // Vietnamese
        177 => 1255, // Hebrew
        178 => 1256, // Arabic
        186 => 1257, // Baltic
        204 => 1251, // Cyrillic
        222 => 874,  // Thai
        238 => 1250, // CentralEurope
        255 => 437,  // OEM/DOS
        _ => headerCodePage,
    };
}
