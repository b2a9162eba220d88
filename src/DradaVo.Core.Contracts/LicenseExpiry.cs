using System;
using System.Globalization;

namespace DradaVo.Core.Contracts;

/// <summary>
/// Card serial number expiration time judgment/display helper: pure logic, platform independent.
/// Server expireAt is parsed as UTC (AssumeUniversal | AdjustToUniversal) with the invariant culture.
/// </summary>
public static class LicenseExpiry
{
    /// <summary>
    /// Both forms require a literal trailing Z. The second accepts up to seven fractional-second
    /// digits.
    /// </summary>
    private static readonly string[] ServerFormats =
    {
        "yyyy-MM-ddTHH:mm:ssZ",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ",
    };

    /// <summary>
    /// Parse the server timestamp as UTC (AssumeUniversal); return false on parse failure,
    /// value is default, let the caller fall through to the "Unparsable" status.
    /// </summary>
    public static bool TryParseServerDate(string? raw, out DateTimeOffset value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // The literal Z gives no offset, so AssumeUniversal makes the parsed time UTC instead of
        // local.
        var styles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
        return DateTimeOffset.TryParseExact(raw, ServerFormats, CultureInfo.InvariantCulture, styles, out value);
    }

    /// <summary>
    /// Unified expiration determination: not licensed = not activated; null/empty = permanent version; unparseable = Unparsable;
    /// expireAt at or before the current time = Expired; otherwise Remaining with the remaining time span.
    /// </summary>
    public static LicenseExpiryStatus StatusOf(bool isLicensed, string? expireAt, DateTimeOffset now)
    {
        // The checks run in order, so an unlicensed state wins over any expireAt value.
        if (!isLicensed)
        {
            return new LicenseExpiryStatus(LicenseExpiryKind.NotActivated, null);
        }

        if (string.IsNullOrWhiteSpace(expireAt))
        {
            return new LicenseExpiryStatus(LicenseExpiryKind.Permanent, null);
        }

        if (!TryParseServerDate(expireAt, out var expires))
        {
            return new LicenseExpiryStatus(LicenseExpiryKind.Unparsable, null);
        }

        var remaining = expires - now;
        // Reaching the exact expiry instant counts as expired. Remaining is zero rather than null,
        // so Days reports 0.
        if (remaining <= TimeSpan.Zero)
        {
            return new LicenseExpiryStatus(LicenseExpiryKind.Expired, TimeSpan.Zero);
        }

        return new LicenseExpiryStatus(LicenseExpiryKind.Remaining, remaining);
    }

    /// <summary>
    /// Remaining days = whole days rounded up (0.1 days left → 1 day).
    /// </summary>
    public static int? RemainingDaysFrom(string? expireAt, DateTimeOffset now)
    {
        // Passing true means NotActivated never occurs here. A blank or unparsable value gives
        // null, and an expired one gives 0.
        var status = StatusOf(true, expireAt, now);
        return status.Days;
    }

    public readonly record struct LicenseExpiryStatus(LicenseExpiryKind Kind, TimeSpan? Remaining)
    {
        public int? Days
        {
            get
            {
                if (Remaining is not { } rem)
                {
                    return null;
                }

                // Example: 0.1 days becomes 1 and exactly 2.0 days stays 2. A positive remaining
                // span always gives at least 1.
                return (int)Math.Ceiling(rem.TotalDays);
            }
        }
    }

    public enum LicenseExpiryKind
    {
        NotActivated,
        Permanent,
        Expired,
        Remaining,
        Unparsable,
    }
}
