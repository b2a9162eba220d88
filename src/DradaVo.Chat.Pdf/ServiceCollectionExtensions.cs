/*
 * Registers the PDF resume import services as singletons with TryAdd, so any implementation
 * already registered for an interface is kept.
 */
using DradaVo.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DradaVo.Chat.Pdf;

/// <summary>
/// PDF 简历导入能力装配扩展（<c>AddPdfResumeImport</c>）。
/// <para>约定 <c>TryAdd*</c>：尊重上游已注册实现。
/// 所有相关服务默认 Singleton。</para>
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>注册 PDF 简历文本能力全家（文字层抽取 + WinRT OCR + 双路合成 + UI 层提取接口 + 可选 ILogSink 透传）。</summary>
    public static IServiceCollection AddPdfResumeImport(this IServiceCollection services)
    {
        services.TryAddSingleton<IPdfTextLayerReader, PdfPigTextLayerReader>();
        services.TryAddSingleton<IPdfPageRasterizer, WindowsPdfPageRasterizer>();
        // A factory is used so the optional log sink is resolved with GetService and passed as
        // null when none is registered.
        services.TryAddSingleton<IOcrTextRecognizer>(sp => new WindowsOcrTextRecognizer(
            // 语言取 ChatConstants.OcrLanguages（偏好序）。
            log: sp.GetService<ILogSink>()));
        // The extractor is built from whichever reader, rasterizer and recognizer end up
        // registered, including earlier overrides.
        services.TryAddSingleton<IPdfTextExtractor>(sp => new PdfResumeTextExtractor(
            sp.GetRequiredService<IPdfTextLayerReader>(),
            sp.GetRequiredService<IPdfPageRasterizer>(),
            sp.GetRequiredService<IOcrTextRecognizer>(),
            sp.GetService<ILogSink>()));
        return services;
    }
}
