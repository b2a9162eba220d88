/*
 * Says whether local recognition may run here, and why not.
 */
namespace DradaVo.Core.Asr
{
    public interface IAsrHardwareGate
    {
        bool IsSupported { get; }
        string UnsupportedReason { get; }
    }
}
