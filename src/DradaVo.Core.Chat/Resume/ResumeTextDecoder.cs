using System.Text;

namespace DradaVo.Core.Chat.Resume;

/// <summary>
/// 简历字节 → 文本的 UTF-8 探测解码：
/// 严格 UTF-8 解码——含非法字节即抛
/// <see cref="DecoderFallbackException"/>，捕获后退 Latin-1（单字节映射，永不抛）。
/// </summary>
public static class ResumeTextDecoder
{
    /// <summary>严格 UTF-8 → 失败退 Latin-1。</summary>
    public static string Decode(byte[] bytes)
    {
        // Latin-1 maps each byte to one char, so the fallback always returns text of the same
        // length as the input.
        try
        {
            // throwOnInvalidBytes = true：遇非法 UTF-8 序列抛 DecoderFallbackException
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // 含非法 UTF-8 字节 —— 退 Latin-1 逐字节映射永不抛
            return Encoding.Latin1.GetString(bytes);
        }
    }
}
