/*
 * A started child process that reports its exit code and can be terminated.
 */
using System;

namespace DradaVo.Core.Asr
{
    public interface IChildProcess
    {
        event Action<int> OnExited;
        void Terminate();
    }
}
