/*
 * Downloads a URL to a temporary file with progress; the engine treats a null path or an exception
 * as a failed attempt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DradaVo.Core.Asr
{
    public interface IModelDownloader
    {
        Task<string> DownloadToTempFileAsync(string url, Action<double> onProgress, CancellationToken ct);
    }
}
