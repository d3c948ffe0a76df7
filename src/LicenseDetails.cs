/*
 * Record holding a license's active flag, optional expiry date, optional seat count and key hash.
 */
using System;

internal record LicenseDetails(bool IsActive, DateOnly? ExpiresOn, int? SeatCount, string LicenseKeyHash);
