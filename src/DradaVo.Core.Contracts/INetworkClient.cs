/*
 * Transport-neutral records for HTTP requests and responses, a network exception carrying an error
 * kind, and WebSocket messages that hold either text or binary data.
 */
using System;
using System.Collections.Generic;

namespace DradaVo.Core.Contracts;

public sealed record HttpRequest(
    string Method,
    string Url,
    IReadOnlyDictionary<string, string>? Headers,
    ReadOnlyMemory<byte> Body,
    TimeSpan Timeout);

public sealed record HttpResponse(
    int Status,
    IReadOnlyDictionary<string, string> Headers,
    ReadOnlyMemory<byte> Body);

public sealed class NetworkException : Exception
{
    public NetworkErrorKind Kind { get; }

    /// <summary>
    /// Kind lets callers branch on the failure type without parsing the message.
    /// </summary>
    public NetworkException(NetworkErrorKind kind, string message, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
    }
}

/// <summary>
/// Nested sealed Text and Binary records distinguish the two payload kinds.
/// </summary>
public abstract record WsMessage
{
    public sealed record Text(string Value) : WsMessage;

    public sealed record Binary(ReadOnlyMemory<byte> Value) : WsMessage;
}
