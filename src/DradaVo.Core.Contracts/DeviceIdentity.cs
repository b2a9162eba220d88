/*
 * Immutable value pairing a device's identifier with its display name.
 */
namespace DradaVo.Core.Contracts;

public sealed record DeviceIdentity(string DeviceId, string DeviceName);
