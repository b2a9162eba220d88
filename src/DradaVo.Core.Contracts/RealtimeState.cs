/*
 * Nested sealed records model the channel's states; only Failed carries data, its reason, so
 * callers match on the subtype.
 */
namespace DradaVo.Core.Contracts;

/// <summary>Realtime 语音通道状态。</summary>
public abstract record RealtimeState
{
    public sealed record Disabled      : RealtimeState;
    public sealed record Connecting    : RealtimeState;
    public sealed record Ready         : RealtimeState;
    public sealed record Failed(string Reason) : RealtimeState;
}
