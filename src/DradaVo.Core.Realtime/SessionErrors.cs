using DradaVo.Core.Contracts;

namespace DradaVo.Core.Realtime;

/// <summary>
/// The session errors of each kind, with their messages.
/// </summary>
internal static class SessionErrors
{
    public static TranscribeSessionException Unauthorized() =>
        new(TranscribeSessionErrorKind.Unauthorized, "realtime session unauthorized");

    public static TranscribeSessionException Network(Exception inner) =>
        new(TranscribeSessionErrorKind.Network, "realtime session network error: " + inner.Message, inner);

    public static TranscribeSessionException Unavailable(string detail) =>
        new(TranscribeSessionErrorKind.Unavailable, "realtime session unavailable: " + detail);

    public static TranscribeSessionException InvalidResponse() =>
        new(TranscribeSessionErrorKind.InvalidResponse, "realtime session response invalid");
}
