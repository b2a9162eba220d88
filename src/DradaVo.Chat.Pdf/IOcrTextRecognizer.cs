/*
 * Contract for turning one page image's bytes into text, which may be null.
 */
namespace DradaVo.Chat.Pdf;

public interface IOcrTextRecognizer
{
    Task<string?> RecognizeAsync(ReadOnlyMemory<byte> pageImage);
}
