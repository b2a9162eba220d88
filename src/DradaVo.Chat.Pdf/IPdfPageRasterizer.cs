/*
 * Contract for rendering up to a page limit of a PDF into scaled images.
 */
namespace DradaVo.Chat.Pdf;

public interface IPdfPageRasterizer
{
    Task<IReadOnlyList<ReadOnlyMemory<byte>>> RenderAsync(ReadOnlyMemory<byte> pdf, int maxPages, double scale);
}
