/*
 * Immutable record of a license's activity, optional expiry, optional user cap and edition.
 */
using System;

internal record LicenseDetails(bool IsActive, DateOnly? ExpiryDate, int? MaxUsers, string Edition);
