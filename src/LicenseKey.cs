/*
 * Holds a license as a kind plus two key parts, and converts between that record and one string.
 * Parse treats a blank string as no license, matches one table string as a free trial, and
 * otherwise splits on a separator into the two parts. Format does the reverse, joining the parts
 * with a table string.
 */
using System;

internal record LicenseKey(LicenseKind Kind, string Primary, string Secondary)
{
    /// <summary>
    /// Redeclaring the positional properties trims both parts whenever a key is constructed, while
    /// a null part stays null.
    /// </summary>
    public string Primary { get; } = Primary?.Trim();
    public string Secondary { get; } = Secondary?.Trim();

    public static LicenseKey Create(
        string primary, string secondary)
    {
        return new(LicenseKind.Licensed, primary, secondary);
    }

    public string Format()
    {
        if (this.Kind == LicenseKind.FreeTrial)
        {
            return StringTable.xss(35250);
        }

        if (this.Kind == LicenseKind.Licensed
            && !string.IsNullOrEmpty(this.Primary)
            && !string.IsNullOrEmpty(this.Secondary))
        {
            return this.Primary + StringTable.xss(35148) + this.Secondary;
        }

        return string.Empty;
    }

    public static LicenseKey Parse(
        string license)
    {
        if (string.IsNullOrWhiteSpace(license))
        {
            return null;
        }

        if (license == StringTable.xss(35146))
        {
            return new(LicenseKind.FreeTrial, null, null);
        }

        string[] parts = license.Split(StringTable.xss(35140), StringSplitOptions.None);

        return new(LicenseKind.Licensed, parts[0], parts[1]);
    }

    public static readonly LicenseKey Empty =
        new(LicenseKind.FreeTrial, null, null);
}
