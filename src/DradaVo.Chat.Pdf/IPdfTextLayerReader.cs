/*
 * Contract for reading a PDF's embedded text layer synchronously, possibly yielding null.
 */
namespace DradaVo.Chat.Pdf;

public interface IPdfTextLayerReader
{
    string? Read(ReadOnlyMemory<byte> pdf);
}
