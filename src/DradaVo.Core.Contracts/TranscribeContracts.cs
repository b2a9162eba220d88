using System;

namespace DradaVo.Core.Contracts;

/// <summary>
/// Transcribe session exception entity: carries classification information, replacing the current generic Exception.
/// </summary>
public sealed class TranscribeSessionException : System.Exception
{
    /// <summary>
    /// Error classification that callers can branch on instead of parsing the message text.
    /// </summary>
    public TranscribeSessionErrorKind Kind { get; }

    public TranscribeSessionException(TranscribeSessionErrorKind kind, string message, System.Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
    }
}

/// <summary>
/// Seconds used by one session that still await settlement.
/// </summary>
public sealed record PendingSettlement(string SessionId, int SecondsUsed);
