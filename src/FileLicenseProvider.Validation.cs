using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

internal partial class FileLicenseProvider
{
    internal static string Alphabet => KeyAlphabet;

    /// <summary>
    /// The location hashed level times, cut to the key length the license state pads.
    /// </summary>
    private static byte[] DeriveKeyMaterial(string location, int level)
    {
        byte[] material = Encoding.UTF8.GetBytes(location);
        for (int i = 0; i < level; i++)
        {
            material = SHA1.HashData(material);
        }

        return material[..ConstantTable.Get(7)];
    }

    /// <summary>
    /// The keyed hash of the text in the key alphabet, cut to the given length.
    /// </summary>
    private static string ComputeHash(SecureSettings state, byte[] keyMaterial, byte[] textBytes, int length) =>
        LicenseUtilities.EncodeData(HMACSHA256.HashData(keyMaterial, textBytes), state.Mode)[..length];

    /// <summary>
    /// A key is its encrypted license data and the keyed hash of that data, joined by '-', both in
    /// the key alphabet. A key that does not decode, match and decrypt gives null.
    /// </summary>
    private ProductLicense ValidateLicense(string licenseKey, LicenseUsageMode usageMode, bool resolve, ref string resolvedKey)
    {
        string[] parts = licenseKey?.Trim().ToUpperInvariant().Split('-') ?? [];
        if (currentState == null || parts.Length != 2 || parts.Any(part => part.Length == 0 || part.Any(c => !KeyAlphabet.Contains(c))))
        {
            return null;
        }

        try
        {
            if (ComputeKeyHash(currentState, parts[0], parts[1].Length) != parts[1])
            {
                return null;
            }

            resolvedKey = parts[0] + "-" + parts[1];
            return new ProductLicense(resolvedKey, Encoding.UTF8.GetString(DecryptLicenseData(parts[0], currentState.Mode)));
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "A license key could not be validated.");
            return null;
        }
    }

    private ProductLicense ValidateLicense(string licenseKey, LicenseContext context, Type type)
    {
        string result = null;
        return ValidateLicense(licenseKey, context.UsageMode, false, ref result);
    }
}
