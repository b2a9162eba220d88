/*
 * Starts child processes, returning null plus an error on failure, and kills leftovers by
 * command-line fragment.
 */
using System.Collections.Generic;

namespace DradaVo.Core.Asr
{
    public interface IChildProcessHost
    {
        void KillOrphansMatching(string commandLineFragment);
        IChildProcess Start(string executablePath, IReadOnlyList<string> arguments, out string error);
    }
}
