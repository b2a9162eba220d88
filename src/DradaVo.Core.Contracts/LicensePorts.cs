using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DradaVo.Core.Contracts;

public interface ILicenseQuery
{
    bool IsLicensed { get; }
}

/// <summary>
/// Agent redeem. Deliberately not wired: no implementation is registered (see 契约豁免表).
/// </summary>
public interface IRedeemService
{
}

/// <summary>
/// The AI gateway key of this installation. Both calls give null when no key can be had.
/// </summary>
public interface IGatewayTokenService
{
    Task<string?> CurrentKeyAsync();

    /// <summary>
    /// Drops the cached key and fetches again; null when the fresh key equals <paramref name="previous"/>.
    /// </summary>
    Task<string?> ForceRefreshAsync(string? previous);
}

/// <summary>
/// Secrets kept per user. Write and Delete return an error text, or null on success.
/// </summary>
public interface ISecureStore
{
    string? Read(SecureKey key);

    string? Write(SecureKey key, string value);

    string? Delete(SecureKey key);
}

/// <summary>
/// The licence session is written as LicenseSession and read as LicenseToken and TrialToken; the
/// gateway key is written as GatewayApiKey and read as GatewayToken. Each group is one slot.
/// </summary>
public enum SecureKey
{
    LicenseSession,
    LicenseCode,
    GatewayApiKey,
    GlobalApiKey,
    SelviDexApiKey,
    SelviDexModel,
    LicenseToken = LicenseSession,
    TrialToken = LicenseSession,
    GatewayToken = GatewayApiKey,
}

public enum PlatformKind
{
    Windows,
}

public interface IDeviceIdentityProvider
{
    /// <summary>Stable for this installation.</summary>
    string DeviceId { get; }

    string DeviceName { get; }

    PlatformKind Platform { get; }
}

/// <summary>
/// Reported to the licence server with every activation and heartbeat.
/// </summary>
public interface IIntegrityGuard
{
    bool IntegrityOk { get; }
}

/// <summary>
/// Raised when the system resumes from sleep.
/// </summary>
public interface ISystemWakeNotifier
{
    event Action? OnWake;
}

/// <summary>
/// Settles the running realtime session, waiting at most the given time.
/// </summary>
public interface ISessionSettlement
{
    void SettleBlocking(TimeSpan timeout);
}

/// <summary>
/// Seals the payload of the <c>{ "v": 2, "payload": … }</c> envelope; null when it cannot.
/// </summary>
public interface IWireCrypto
{
    string? Encrypt(IReadOnlyDictionary<string, object?> payload);

    IReadOnlyDictionary<string, object?>? Decrypt(string sealedPayload);
}
