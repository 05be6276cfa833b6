using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// File, text, RSA and XML helpers of the license provider.
/// </summary>
internal static class LicenseUtilities
{
    public static bool IsInteractive => Environment.UserInteractive;

    public static void DeleteFile(string path)
    {
        // A missing file is not an error.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public static string GetSavedLicenseKey(Assembly assembly, Type type) => LicenseManager.CurrentContext.GetSavedLicenseKey(type, assembly);

    public static string GetLicenseDirectory(LicenseContext context, Type type) => AppContext.BaseDirectory;

    public static void ShowMessage(string title, string message) => ApplicationLog.WriteInfo(title + ": " + message);

    public static int CheckedLength(int length)
    {
        // Zero is allowed; a negative length throws ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        return length;
    }

    /// <summary>
    /// Writes the bytes as Base32 text in the key alphabet, five bits a character.
    /// </summary>
    public static string EncodeData(byte[] data, ILicenseCipherKey cipherKey)
    {
        var text = new StringBuilder();
        for (int bit = 0; bit < data.Length * 8; bit += 5)
        {
            int value = 0;
            for (int i = bit; i < bit + 5; i++)
            {
                // Bits past the end read as 0, so the last character is zero-padded: 1 byte gives
                // 2 characters, 5 bytes give 8.
                value = value << 1 | (i < data.Length * 8 ? data[i / 8] >> (7 - i % 8) & 1 : 0);
            }

            text.Append(FileLicenseProvider.Alphabet[value]);
        }

        return text.ToString();
    }

    /// <summary>
    /// Reads Base32 text in the key alphabet; any other character throws a FormatException.
    /// </summary>
    public static byte[] DecodeData(string data, ILicenseCipherKey cipherKey)
    {
        // Trailing bits that do not fill a byte are dropped: 2 characters give 10 bits and so 1
        // byte, 8 characters give 5 bytes.
        var bytes = new byte[data.Length * 5 / 8];
        for (int i = 0; i < bytes.Length * 8; i++)
        {
            // Characters after the last whole byte are never read, so they are not checked.
            int value = FileLicenseProvider.Alphabet.IndexOf(data[i / 5]);
            if (value < 0)
            {
                throw new FormatException($"Unexpected character '{data[i / 5]}' in license data.");
            }

            // Output bit i is bit 4 - i % 5 of character i / 5, counted from the high end.
            bytes[i / 8] |= (byte)((value >> (4 - i % 5) & 1) << (7 - i % 8));
        }

        return bytes;
    }

    public static string ComputeProductCode(string installationId) =>
        (BitConverter.ToUInt32(MD5.HashData(Encoding.UTF8.GetBytes(installationId))) % 1000).ToString(CultureInfo.InvariantCulture);

    public static RSACryptoServiceProvider CreateRsaProvider() => new();

    /// <summary>
    /// true selects OAEP padding.
    /// </summary>
    public static byte[] ProtectKey(RSACryptoServiceProvider rsa, byte[] key) => rsa.Encrypt(key, true);

    public static void RsaFromElementString(RSACryptoServiceProvider rsa, XmlReader reader, string name) => rsa.FromXmlString(reader.ReadElementString(name));

    /// <summary>
    /// With includePrivateParameters true the private key is written as well.
    /// </summary>
    public static void RsaToElementString(RSACryptoServiceProvider rsa, XmlWriter writer, string name, bool includePrivateParameters) =>
        writer.WriteElementString(name, rsa.ToXmlString(includePrivateParameters));

    /// <summary>
    /// The element text must be Base64, or FormatException is thrown.
    /// </summary>
    public static byte[] ByteArrayFromElementString(XmlReader reader, string name) => Convert.FromBase64String(reader.ReadElementString(name));
}
