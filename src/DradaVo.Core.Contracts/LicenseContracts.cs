/*
 * Declares a license exception tagged with a LicenseErrorKind, plus an immutable snapshot of
 * license state.
 */
using System;

namespace DradaVo.Core.Contracts;

public sealed class LicenseException : Exception
{
    public LicenseErrorKind Kind { get; }

    public LicenseException(LicenseErrorKind kind, string message, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
    }
}

/// <summary>
/// ExpireAt stays a raw server string; LicenseExpiry parses it as UTC when judging expiry.
/// </summary>
public sealed record LicenseState(bool IsLicensed, string? CardType, string? ExpireAt, string? LastError);
