/*
 * File access for the engine: paths, sizes, deletes, moves and hashing. WhisperEngine reads a null
 * ServerBinaryPath as a missing server and a non-null TryMove result as an error.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DradaVo.Core.Asr
{
    public interface IAsrFileStore
    {
        string ServerBinaryPath { get; }
        string ModelPath { get; }
        void EnsureModelDirectory();
        long? TryGetFileSize(string path);
        void TryDelete(string path);
        string TryMove(string from, string to);
        Task<string> Sha256Async(string path, CancellationToken ct);
    }
}
