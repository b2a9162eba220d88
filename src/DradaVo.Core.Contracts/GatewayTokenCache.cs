/*
 * Holds a gateway key with its refresh time and hard expiry.
 */
using System;

namespace DradaVo.Core.Contracts;

public sealed record GatewayTokenCache(
    string Key,
    DateTimeOffset RefreshAfter,
    DateTimeOffset ExpiresAt);
