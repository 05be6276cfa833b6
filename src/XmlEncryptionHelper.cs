/*
 * Encrypts and decrypts XElements with AES using a key and IV held in static delegates;
 * LoadKeyMaterial and LoadIvMaterial must both run first, or either method throws
 * InvalidOperationException. Encryption saves the XML through a CryptoStream into memory, and
 * decryption writes the ciphertext through a decryptor before parsing the plaintext.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlEncryptionHelper
{
	private static Func<byte[]>? _getKey;
	private static Func<byte[]>? _getIV;

	internal static void LoadKeyMaterial(byte[] key)
	{
		// The lambda captures the caller's array itself, so later changes to that array change the
		// key used.
		_getKey = () => key;
	}
	
	internal static void LoadIvMaterial(byte[] iv)
	{
		_getIV = () => iv;
	}
	
	public static byte[] EncryptXml(XElement value)
	{
		if (_getKey == null || _getIV == null) throw new InvalidOperationException("Key or IV is not set");
			
		using var aes = Aes.Create();
		// The key length picks AES-128, 192 or 256; a key of another length, or an IV that is not
		// 16 bytes, makes this call throw.
		using var cryptoTransform = aes.CreateEncryptor(_getKey(), _getIV());
		using var crypto = new MemoryStream();
		using var cryptoStream = new CryptoStream(crypto, cryptoTransform, CryptoStreamMode.Write);
			
		value.Save(cryptoStream);
		// FlushFinalBlock writes the padded last block; without it the returned bytes would be
		// missing their end.
		cryptoStream.FlushFinalBlock();
		crypto.Position = 0;

		return crypto.ToArray();
	}
	
	public static XElement DecryptXml(byte[] secret)
	{
		if (_getKey == null || _getIV == null) throw new InvalidOperationException("Key or IV is not set");
			
		using var aes = Aes.Create();
		using var cryptoTransform = aes.CreateDecryptor(_getKey(), _getIV());
		using var crypto = new MemoryStream();
		using var cryptoStream = new CryptoStream(crypto, cryptoTransform, CryptoStreamMode.Write);

		cryptoStream.Write(secret);
		// Padding is checked and removed here, so a wrong key or damaged input usually throws
		// CryptographicException at this step.
		cryptoStream.FlushFinalBlock();
		crypto.Position = 0;

		return XElement.Load(crypto);
	}
}
