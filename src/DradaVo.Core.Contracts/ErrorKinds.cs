namespace DradaVo.Core.Contracts;

/// <summary>
/// LicenseService throws the first four names and LicenseErrorText describes the last four; each
/// pair is one value, so a thrown kind always finds its text.
/// </summary>
public enum LicenseErrorKind
{
    ForceQuit,
    AuthFailed,
    Server,
    Transport,
    ForceLogout = ForceQuit,
    UnauthorizedSession = AuthFailed,
    RemoteRejection = Server,
    Network = Transport,
}

public enum TranscribeSessionErrorKind
{
    Unauthorized,
    Network,
    Unavailable,
    InvalidResponse,
}
