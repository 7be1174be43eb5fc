/*
 * Holds a license's active flag, optional expiry date, user cap and edition.
 */
using System;

internal record LicenseData(bool IsActive, DateOnly? ExpiryDate, int? MaxUsers, string Edition);
