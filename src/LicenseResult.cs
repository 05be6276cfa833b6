using System.ComponentModel;

internal enum LicenseKind
{
    FreeTrial,
    Licensed
}

internal enum LicenseType
{
    None,
    Licensed
}

/// <summary>
/// Finds the details of a license key; null when the key does not validate.
/// </summary>
internal interface ClientSettingsRepository
{
    LicenseDetails GetLicenseStatus(string installationId, string licenseKey);
}

/// <summary>
/// A resolved license: what it is, whether it has expired and what it allows.
/// </summary>
internal record LicenseResult(LicenseResult.LicenseInfo Info, LicenseResult.LicenseStatus Status, LicenseResult.LicenseLimitations Limitations)
{
    /// <summary>
    /// The free trial: no key and no limits of its own.
    /// </summary>
    public static readonly LicenseResult rys = new(new LicenseInfo(LicenseType.None, null), new LicenseStatus(false), new LicenseLimitations(null));

    /// <summary>
    /// A licensed key; its second part is the license key the details were found for.
    /// </summary>
    public LicenseResult(LicenseKey key, LicenseDetails details)
        : this(new LicenseInfo(LicenseType.Licensed, key.Secondary), new LicenseStatus(!details.IsActive), new LicenseLimitations(details.MaxUsers))
    {
    }

    public record LicenseInfo(LicenseType Type, string Key);

    public record LicenseStatus(bool IsExpired);

    public record LicenseLimitations(int? MaxUsersCount);
}

internal enum ILicenseCipherKey
{
    None,
    Basic
}

/// <summary>
/// A validated license: its key and the license data decrypted from it.
/// </summary>
internal class ProductLicense(string licenseKey, string licenseData) : License
{
    public override string LicenseKey => licenseKey;

    public string LicenseData => licenseData;

    public override void Dispose()
    {
    }
}
