/*
 * License contract combining activation, session validation, heartbeat control and logout with
 * property-change notification and events for expiry or forced quit.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace DradaVo.Core.Contracts;

public interface ILicenseService : ILicenseQuery, INotifyPropertyChanged
{
    string CardType { get; }

    string ExpireAt { get; }

    int? RemainingDays => ExpiryStatus.Days;

    /// <summary>
    /// The default member is recomputed on each read against the current UTC time, and
    /// RemainingDays reads it as well.
    /// </summary>
    LicenseExpiry.LicenseExpiryStatus ExpiryStatus => LicenseExpiry.StatusOf(IsLicensed, ExpireAt, DateTimeOffset.UtcNow);

    string LastError { get; }

    bool HasSession { get; }

    bool IsHeartbeatRunning { get; }

    Task ActivateAsync(string code);

    Task<bool> ValidateSessionAsync();

    void StartHeartbeat(bool immediate = true);

    void StopHeartbeat();

    void Logout();

    event Action? LicenseExpired;

    event Action? LicenseForceQuit;
}
