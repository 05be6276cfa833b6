/*
 * Holds a process-wide TripleDES key and IV and uses them to turn strings into Base64 ciphertext
 * and back. CryptoKeyLoader fills both in and also passes byte material to XmlEncryptionHelper.
 * Encrypt and Decrypt refuse to run until both SetKey and SetIv have been called.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

internal static class CryptoKeyLoader
{
    internal static void LoadKey()
    {
        var key = "tripleDes_key123";
        // Each character is cast to one byte, giving a 16-byte key; the IV below gives 8 bytes,
        // the TripleDES block size.
        TripleDesCrypto.SetKey(key.Select(c => (byte)c).ToArray());
        XmlEncryptionHelper.LoadKeyMaterial(Convert.FromBase64String("dHJpcGxlRGVzX3htbGtleQ=="));
    }

    internal static void LoadIv()
    {
        var iv = "ivasdfa1";
        TripleDesCrypto.SetIv(iv.Select(c => (byte)c).ToArray());
        XmlEncryptionHelper.LoadIvMaterial(Convert.FromBase64String("dHJpcGxlRQAAAAAAAAAAAA=="));
    }
}

internal static class TripleDesCrypto
{
    /// <summary>
    /// Stored as delegates that return the captured array, so a later SetKey or SetIv replaces the
    /// value for all callers.
    /// </summary>
    private static Func<byte[]> GetKey;

    private static Func<byte[]> GetIv;

    internal static void SetKey(byte[] key)
    {
        GetKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        GetIv = () => iv;
    }

    internal static string Encrypt(string str)
    {
        EnsureInitialized();
        
        using (var tripleDes = TripleDES.Create())
        using (var encryptor = tripleDes.CreateEncryptor(GetKey(), GetIv()))
        {
            // The UTF-8 bytes are encrypted in one TransformFinalBlock call, which applies
            // padding, and the ciphertext is then Base64-encoded.
            var originalArray = Encoding.UTF8.GetBytes(str);
            var encryptedArray = encryptor.TransformFinalBlock(originalArray, 0, originalArray.Length);

            return Convert.ToBase64String(encryptedArray);
        }
    }

    internal static string Decrypt(string str)
    {
        EnsureInitialized();
        
        using (var tripleDes = TripleDES.Create())
        using (var encryptor = tripleDes.CreateDecryptor(GetKey(), GetIv()))
        {
            // Malformed Base64 throws FormatException before any decryption starts.
            var encryptedArray = Convert.FromBase64String(str);
            var originalArray = encryptor.TransformFinalBlock(encryptedArray, 0, encryptedArray.Length);

            return Encoding.UTF8.GetString(originalArray);
        }
    }

    private static void EnsureInitialized()
    {
        if ((GetKey == null) || (GetIv == null))
        {
            throw new InvalidOperationException("Service not initialized. Call Initialize() method on this service before using it.");
        }
    }
}
