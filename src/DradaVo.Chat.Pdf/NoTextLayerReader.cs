namespace DradaVo.Chat.Pdf;

/// <summary>不读文字层的替身：总返 null（⇒ 上层走 OCR）。</summary>
public sealed class NoTextLayerReader : IPdfTextLayerReader
{
    /// <summary>
    /// Always null, so callers always fall through to OCR.
    /// </summary>
    public string? Read(ReadOnlyMemory<byte> pdf) => null;
}
