/*
 * Loads, stores and deletes license keys kept as one-line files, and turns keys into
 * ProductLicense objects through ValidateLicense. The seed-based entry points (ActivateLicense,
 * ActivateLicenseFile) first rebuild the shared static SecureSettings with ResetState, then parse
 * a key that is passed in or read from a file. LogLicenseMessage reads that same shared state for
 * its message title. File paths come from GetLicenseStorageKey, either combined with a caller's
 * file name or turned into a per-type ".lic" name. The DES helpers all use the static desKey and
 * desIV, and LoadLicenseState derives and protects the primary and secondary keys on a given
 * SecureSettings.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

internal partial class FileLicenseProvider : LicenseProvider
{
    private readonly ILogger logger;
    private const string KeyAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>
    /// Static, so one DES key serves EncryptLicenseData, DecryptLicenseData and LoadLicenseState
    /// across all instances.
    /// </summary>
    private static byte[] desKey;
    private static byte[] desIV;
    /// <summary>
    /// Process-wide state, replaced by ResetState and by the CurrentState2 setter; every provider
    /// instance sees the same value.
    /// </summary>
    private static SecureSettings currentState;
    public FileLicenseProvider(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger("ManicTime.Server.Licensing");
    }

    /// <summary>
    /// Initializes a new SecureSettings from the seed and only then assigns it, so this path never
    /// publishes a half-initialized object.
    /// </summary>
    public static void ResetState(string seed)
    {
        SecureSettings settings = new SecureSettings();
        settings.Initialize(seed);
        currentState = settings;
    }

    public static SecureSettings CurrentState2
    {
        get
        {
            return currentState;
        }

        set
        {
            currentState = value;
        }
    }

    /// <summary>
    /// Both state and state.Location must be non-null; a null text is hashed as an empty string.
    /// Key material is derived from Location and Level, text is UTF-8 encoded, and ComputeHash
    /// yields a string at the requested length.
    /// </summary>
    public virtual string ComputeKeyHash(SecureSettings state, string text, int length)
    {
        if (state == null)
        {
            throw new ArgumentNullException("state");
        }

        if (state.Location == null)
        {
            throw new InvalidOperationException("state.DeviceNumber must not be null");
        }

        if (text == null)
        {
            text = "";
        }

        byte[] keyMaterial = DeriveKeyMaterial(state.Location, state.Level);
        byte[] textBytes = Encoding.UTF8.GetBytes(text);
        return ComputeHash(state, keyMaterial, textBytes, length);
    }

    /// <summary>
    /// Validates in design-time mode with the flag set to true and returns the string
    /// ValidateLicense writes to the ref argument, not the license; it stays null if nothing is
    /// written.
    /// </summary>
    public virtual string ResolveLicenseKey(string licenseKey)
    {
        string result = null;
        ValidateLicense(licenseKey, LicenseUsageMode.Designtime, true, ref result);
        return result;
    }

    /// <summary>
    /// A null license throws before any path is built; otherwise the key goes to the per-type file
    /// from GetLicenseFileName.
    /// </summary>
    public virtual void SaveLicense(Type type, ProductLicense license)
    {
        if (license == null)
        {
            throw new ArgumentNullException("license");
        }

        string fileName = GetLicenseFileName(LicenseManager.CurrentContext, type);
        WriteLicenseFile(fileName, license.LicenseKey);
    }

    /// <summary>
    /// Saves only when parsing yields a license, so an invalid key never overwrites a stored file;
    /// null is returned in that case.
    /// </summary>
    public virtual ProductLicense LoadLicense(Type type, string licenseKey)
    {
        ProductLicense license = ParseLicense(licenseKey);

        if (license != null)
        {
            SaveLicense(type, license);
        }

        return license;
    }

    /// <summary>
    /// Places fileName inside the storage directory of the current context, resolved with a null
    /// type.
    /// </summary>
    public virtual void SaveLicense(string fileName, ProductLicense license)
    {
        if (license == null)
        {
            throw new ArgumentNullException("license");
        }

        string directory = GetLicenseStorageKey(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, fileName);
        WriteLicenseFile(path, license.LicenseKey);
    }

    public virtual ProductLicense LoadLicense(string fileName, string licenseKey)
    {
        ProductLicense license = ParseLicense(licenseKey);

        if (license != null)
        {
            SaveLicense(fileName, license);
        }

        return license;
    }

    /// <summary>
    /// Builds the same per-type path as SaveLicense(Type, ...), so it removes the file that
    /// overload wrote.
    /// </summary>
    public virtual void DeleteLicense(Type type)
    {
        string fileName = GetLicenseFileName(LicenseManager.CurrentContext, type);
        LicenseUtilities.DeleteFile(fileName);
    }

    public virtual void DeleteLicense(string fileName)
    {
        string directory = GetLicenseStorageKey(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, fileName);
        LicenseUtilities.DeleteFile(path);
    }

    /// <summary>
    /// Validates under the current context's usage mode with the flag false; no file is read or
    /// written here.
    /// </summary>
    public ProductLicense ParseLicense(string licenseKey)
    {
        string result = null;
        return ValidateLicense(licenseKey, LicenseManager.CurrentContext.UsageMode, false, ref result);
    }

    /// <summary>
    /// The shared state is reset from the seed before parsing, so parsing runs after that state is
    /// in place.
    /// </summary>
    public ProductLicense ActivateLicense(string seed, string licenseKey)
    {
        ResetState(seed);
        return ParseLicense(licenseKey);
    }

    /// <summary>
    /// A missing file gives a null key, which is still passed on to ParseLicense.
    /// </summary>
    public virtual ProductLicense GetLicense(string fileName)
    {
        string directory = GetLicenseStorageKey(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, fileName);
        string licenseKey = ReadLicenseFile(path);
        return ParseLicense(licenseKey);
    }

    public ProductLicense ActivateLicenseFile(string seed, string fileName)
    {
        ResetState(seed);
        return GetLicense(fileName);
    }

    /// <summary>
    /// In Runtime mode the context's saved key is tried first, and any exception there is swallowed
    /// so the file can still be tried. The per-type file is read whenever no license was found yet.
    /// Only when allowExceptions is true does a failure throw LicenseException; otherwise null is
    /// returned.
    /// </summary>
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
    {
        ProductLicense license = null;

        if (context.UsageMode == LicenseUsageMode.Runtime)
        {
            try
            {
                string savedKey = context.GetSavedLicenseKey(type, null);
                license = ValidateLicense(savedKey, context, type);
            }
            catch
            {
            }
        }

        if (license == null)
        {
            string fileKey = ReadLicenseFile(GetLicenseFileName(context, type));
            license = ValidateLicense(fileKey, context, type);
        }

        if (license == null && allowExceptions)
        {
            throw new LicenseException(type, instance, "A valid license cannot be granted for the specified type.");
        }

        return license;
    }

    /// <summary>
    /// Returns null for a null assembly; otherwise validates the key saved for the type in that
    /// assembly.
    /// </summary>
    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual ProductLicense GetLicense(LicenseContext context, Assembly assembly, Type type)
    {
        if (assembly == null)
        {
            return null;
        }

        string savedKey = LicenseUtilities.GetSavedLicenseKey(assembly, type);
        return ValidateLicense(savedKey, context, type);
    }

    /// <summary>
    /// A new DES instance with the shared static IV and key encrypts the data; cipherKey is used
    /// only by EncodeData on the ciphertext.
    /// </summary>
    protected internal virtual string EncryptLicenseData(byte[] data, ILicenseCipherKey cipherKey)
    {
        DES des = DES.Create();
        des.IV = desIV;
        des.Key = desKey;
        byte[] encrypted = des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
        return LicenseUtilities.EncodeData(encrypted, cipherKey);
    }

    /// <summary>
    /// Reverses EncryptLicenseData: decode with cipherKey first, then DES-decrypt with the same
    /// static key and IV.
    /// </summary>
    protected internal virtual byte[] DecryptLicenseData(string data, ILicenseCipherKey cipherKey)
    {
        byte[] encrypted = LicenseUtilities.DecodeData(data, cipherKey);
        DES des = DES.Create();
        des.IV = desIV;
        des.Key = desKey;
        return des.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length);
    }

    /// <summary>
    /// Only a key of exactly ConstantTable.Get(7) bytes is copied into a zero-filled buffer of
    /// length ConstantTable.Get(16); any other length is returned as the same array.
    /// </summary>
    private static byte[] PadKey(byte[] key)
    {
        if (key.Length == ConstantTable.Get(7))
        {
            byte[] padded = new byte[LicenseUtilities.CheckedLength(ConstantTable.Get(16))];
            Array.Copy(key, 0, padded, 0, key.Length);
            return padded;
        }

        return key;
    }

    /// <summary>
    /// state is dereferenced at once, so it must be non-null. The padded key material supplies its
    /// first ConstantTable.Get(7) bytes as the IV; encrypting that material with desKey and keeping
    /// the first Level bytes, padded, gives the secondary key. Level must not exceed the ciphertext
    /// length, or Array.Copy throws. Both keys are wrapped with state.RsaProvider before being
    /// stored on state.
    /// </summary>
    internal static void LoadLicenseState(SecureSettings state)
    {
        byte[] keyMaterial = PadKey(DeriveKeyMaterial(state.Location, state.Level));
        byte[] iv = new byte[LicenseUtilities.CheckedLength(ConstantTable.Get(16))];
        Array.Copy(keyMaterial, 0, iv, 0, ConstantTable.Get(7));
        DES des = DES.Create();
        des.IV = iv;
        des.Key = desKey;
        byte[] encrypted = des.CreateEncryptor().TransformFinalBlock(keyMaterial, 0, keyMaterial.Length);
        byte[] secondary = new byte[LicenseUtilities.CheckedLength(state.Level)];
        Array.Copy(encrypted, 0, secondary, 0, state.Level);
        secondary = PadKey(secondary);
        state.PrimaryKey = LicenseUtilities.ProtectKey(state.RsaProvider, keyMaterial);
        state.SecondaryKey = LicenseUtilities.ProtectKey(state.RsaProvider, secondary);
    }

    /// <summary>
    /// Returns only the first line, or null when the file does not exist. Outside interactive mode
    /// any I/O error is rethrown; in interactive mode it is shown through LogLicenseMessage and
    /// null is returned.
    /// </summary>
    protected virtual string ReadLicenseFile(string path)
    {
        string line = null;

        try
        {
            if (File.Exists(path))
            {
                Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader reader = new StreamReader(stream);
                line = reader.ReadLine();
                reader.Close();
            }
        }
        catch (Exception ex)
        {
            if (!LicenseUtilities.IsInteractive)
            {
                throw;
            }

            string message = string.Format(LicenseMessages.FileReadErrorFormat, ex.Message, path);
            LogLicenseMessage(LicenseMessages.FileReadErrorTitle, message);
        }

        return line;
    }

    /// <summary>
    /// Creates the directory if absent and overwrites any existing file with the key plus a line
    /// terminator; errors are handled as in ReadLicenseFile.
    /// </summary>
    protected virtual void WriteLicenseFile(string path, string licenseKey)
    {
        try
        {
            string directory = Path.GetDirectoryName(path);

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            Stream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            StreamWriter writer = new StreamWriter(stream);
            writer.WriteLine(licenseKey);
            writer.Close();
        }
        catch (Exception ex)
        {
            if (!LicenseUtilities.IsInteractive)
            {
                throw;
            }

            string message = string.Format(LicenseMessages.FileWriteErrorFormat, ex.Message, path);
            LogLicenseMessage(LicenseMessages.FileWriteErrorTitle, message);
        }
    }

    protected virtual string GetLicenseStorageKey(LicenseContext context, Type type)
    {
        return LicenseUtilities.GetLicenseDirectory(context, type);
    }

    /// <summary>
    /// type must be non-null; for example, directory "C:\lic" and type "A.B" give "C:\lic\A.B.lic",
    /// with a backslash as separator.
    /// </summary>
    protected virtual string GetLicenseFileName(LicenseContext context, Type type)
    {
        string directory = GetLicenseStorageKey(context, type);
        return string.Format("{0}\\{1}.lic", directory, type.FullName);
    }

    /// <summary>
    /// titleFormat receives the current state's Name as {0}, or DefaultLogTitle when no state has
    /// been set.
    /// </summary>
    protected virtual void LogLicenseMessage(string titleFormat, string message)
    {
        string name = currentState != null ? currentState.Name : LicenseMessages.DefaultLogTitle;
        LicenseUtilities.ShowMessage(string.Format(titleFormat, name), message);
    }
}
