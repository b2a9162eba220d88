/*
 * Immutable outcome of DPI inference: the level number, whether the mode is per-monitor V2, and
 * 谁赢了, the text 推断 sets to name the deciding declaration.
 */
namespace DradaVo.App.Composition;

/// <summary>DPI awareness 的档位结果。</summary>
public sealed record DPI结果
{
    public DPI结果(int Awareness, bool IsPerMonitorV2, string 谁赢了)
    { this.Awareness = Awareness; this.IsPerMonitorV2 = IsPerMonitorV2; this.谁赢了 = 谁赢了; }
    /// <summary>0=Unaware / 1=System / 2=PerMonitor(v2)。</summary>
    public int Awareness { get; init; }
    /// <summary>是否为 PerMonitorV2。</summary>
    public bool IsPerMonitorV2 { get; init; }
    public string 谁赢了 { get; init; }
}
