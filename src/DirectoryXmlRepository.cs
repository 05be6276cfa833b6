/*
 * Keeps ASP.NET Core Data Protection key XML as encrypted files in a "UiKeys" folder under the
 * app's data directory, one file per key named after its friendly name. GetAllElements decrypts
 * every *.xml file there and drops any that fail, and StoreElement checks the name, creates the
 * folder on demand and writes the encrypted bytes. Both methods rebuild the folder path from the
 * settings snapshot on each call and keep no other state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autofac;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using JetBrains.Annotations;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

[UsedImplicitly]
internal class DirectoryXmlRepository
    : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _globalAppSettingsSnapshot;
    private readonly ILogger _log;

    public DirectoryXmlRepository(IGlobalAppSettingsSnapshot globalAppSettingsSnapshot,
        ILoggerFactory loggerFactory)
    {
        _globalAppSettingsSnapshot = globalAppSettingsSnapshot;
        _log = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var xmlDir = GetXmlDir();
        if (!xmlDir.Exists)
        {
            // No folder yet, for example before any key was stored, gives an empty collection
            // rather than an error.
            return [];
        }

        // Files that fail to read or decrypt come back as null from GetXmlFromFile and are
        // filtered out, so the result holds only decrypted elements.
        return xmlDir.EnumerateFileSystemInfos("*.xml")
            .Select(GetXmlFromFileInfo)
            .Where(e => e != null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element == null)
        {
            throw new System.ArgumentNullException(nameof(element));
        }

        // Only letters, digits, '-' and '_' pass, so the name cannot add path separators or ".."
        // segments to the file path; "key-1a2b" passes, "../x" throws.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(c => char.IsLetterOrDigit(c) || c is '-' or '_'))
        {
            throw new System.InvalidOperationException("Invalid XML key, " + friendlyName);
        }

        var xmlDir = GetXmlDir();
        string xmlFile;

        if (!xmlDir.Exists)
        {
            xmlDir.Create();
        }

        xmlFile = Path.Combine(xmlDir.FullName, friendlyName + ".xml");

        _log.LogInformation("Saving XML key, " + friendlyName + " to " + xmlFile);

        // WriteAllBytes overwrites an existing file with the same friendly name.
        File.WriteAllBytes(xmlFile, XmlEncryptionHelper.EncryptXml(element));
    }

    private XElement? GetXmlFromFile(string file)
    {
        try
        {
            return XmlEncryptionHelper.DecryptXml(File.ReadAllBytes(file));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Error when reading data from file: {file}", file);
            // After logging, the unreadable file is deleted, so it is not tried again on later
            // reads and its key is gone for good.
            File.Delete(file);

            return null;
        }
    }

    private XElement? GetXmlFromFileInfo(FileSystemInfo fileInfo) => GetXmlFromFile(fileInfo.FullName);

    private DirectoryInfo GetXmlDir() => new(Path.Combine(_globalAppSettingsSnapshot.DataDir(), "UiKeys"));
}
