/*
 * Renders the first pages of a PDF to image bytes with the Windows PDF API. RenderAsync returns an
 * empty list when not on Windows. Otherwise RenderOnWindowsAsync copies the PDF into an in-memory
 * stream through WriteAllAsync, loads it and renders each page into its own stream. ReadAllAsync
 * then copies each page's stream out as one byte array, keeping page order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace DradaVo.Chat.Pdf;

public sealed class WindowsPdfPageRasterizer : IPdfPageRasterizer
{
    public async Task<IReadOnlyList<ReadOnlyMemory<byte>>> RenderAsync(ReadOnlyMemory<byte> pdf, int maxPages, double scale)
    {
        // When not on Windows the caller gets zero pages rather than an exception.
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<ReadOnlyMemory<byte>>();
        }

        return await RenderOnWindowsAsync(pdf, maxPages, scale).ConfigureAwait(false);
    }

    [SupportedOSPlatform("windows10.0.19041.0")]
    private static async Task<IReadOnlyList<ReadOnlyMemory<byte>>> RenderOnWindowsAsync(ReadOnlyMemory<byte> pdf, int maxPages, double scale)
    {
        var output = new List<ReadOnlyMemory<byte>>();
        using var pdfStream = new InMemoryRandomAccessStream();
        await WriteAllAsync(pdfStream, pdf).ConfigureAwait(false);
        // Writing leaves the position at the end, so the stream is rewound before loading.
        pdfStream.Seek(0);

        var document = await PdfDocument.LoadFromStreamAsync(pdfStream);
        // A negative maxPages clamps to zero, and the count is capped by the document, so maxPages
        // 10 on a 4-page document renders 4 pages.
        var pages = Math.Min((uint)Math.Max(maxPages, 0), document.PageCount);
        for (uint index = 0; index < pages; index++)
        {
            using var page = document.GetPage(index);
            using var imageStream = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(imageStream, new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(1, Math.Round(page.Size.Width * scale)),
                DestinationHeight = (uint)Math.Max(1, Math.Round(page.Size.Height * scale))
            });
            output.Add(await ReadAllAsync(imageStream).ConfigureAwait(false));
        }

        return output;
    }

    [SupportedOSPlatform("windows10.0.19041.0")]
    private static async Task WriteAllAsync(IRandomAccessStream stream, ReadOnlyMemory<byte> bytes)
    {
        var writer = new DataWriter(stream);
        writer.WriteBytes(bytes.ToArray());
        await writer.StoreAsync();
        await writer.FlushAsync();
        // Detaching keeps pdfStream usable for loading after the writer is no longer used.
        writer.DetachStream();
    }

    [SupportedOSPlatform("windows10.0.19041.0")]
    private static async Task<ReadOnlyMemory<byte>> ReadAllAsync(IRandomAccessStream stream)
    {
        var bytes = new byte[stream.Size];
        // Reads from offset 0, wherever rendering left the stream's position.
        var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        reader.DetachStream();
        return bytes;
    }
}
