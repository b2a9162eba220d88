/*
 * A log sink that discards every line, shared through one static instance.
 */
using DradaVo.Core.Contracts;

namespace DradaVo.Core.Chat;

/// <summary>不输出的 <see cref="ILogSink"/>。</summary>
public sealed class NullLogSink : ILogSink
{
    public static readonly NullLogSink Instance = new();

    public void Write(string line) { /* no-op */ }
}
