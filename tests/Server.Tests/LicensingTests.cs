using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

namespace Server.Tests;

public class LicensingTests
{
    [Fact]
    public void GetLicense_WithNoLicenceStored_IsNull()
    {
        using var server = new TestServer();
        Assert.Null(server.Get<LicenseResolver>().GetLicense());
    }

    [Fact]
    public void GetLicenseStatus_RefusesMadeUpKey()
    {
        using var server = new TestServer();
        // An unrecognised key gives a null status, not an exception.
        Assert.Null(server.Get<ClientSettingsRepository>().GetLicenseStatus("installation", "ABCD-EFGH"));
    }

    [Fact]
    public async Task UpdateLicensing_TwoPartKeyWithoutDetails_ThrowsBeforeAnythingChanges()
    {
        using var server = new TestServer();
        var updater = server.Get<LicensingSettingsUpdater>();

        // The throw happens before deployment.json or the global client settings are written.
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.UpdateLicensingAsync(LicenseKey.Create("installation", "ABCD-EFGH")));
        Assert.False(File.Exists(Path.Combine(server.DataDir, "deployment.json")));
        Assert.Null(server.AppSettings.GetSnapshot().GetClientSettings().Global);
    }

    [Fact]
    public async Task WebCatKey_WithoutMultitenancy_IsDerivedAndNullWithoutLicence()
    {
        using var server = new TestServer();
        var provider = server.Get<IWebCatApiKeyProvider>();

        // Without multitenancy the key is derived from the licence, so with no licence there is no
        // key.
        Assert.IsType<DerivedApiKeyProvider>(provider);
        Assert.Null(await provider.GetApiKeyAsync());
    }

    [Fact]
    public async Task WebCatKey_WithMultitenancy_IsTheSettingsKey_AndFollowsCommits()
    {
        using var server = new TestServer();
        // Each commit turns multitenancy on and sets the key together.
        async Task SetKey(string key)
        {
            using var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync();
            updater.Set("multitenancy/enabled", true);
            updater.Set("automaticCategoryAssignment/apiKey", key);
            await updater.CommitAsync();
        }

        await SetKey("first");
        var provider = server.Get<IWebCatApiKeyProvider>();
        Assert.IsType<CloudWebCatApiKeyProvider>(provider);
        Assert.Equal("first", await provider.GetApiKeyAsync());

        // The provider is not resolved again, yet it returns the newly committed key.
        await SetKey("second");
        Assert.Equal("second", await provider.GetApiKeyAsync());
    }

    [Fact]
    public async Task DocumentFingerprint_IsNullWithoutDocuments_AndTheSameForDocumentsOfOneDay()
    {
        using var server = new TestServer();
        // Only the date part of UpdatedUtcTime matters for the fingerprint.
        Task AddDocument(string time) => server.Get<Database>().ExecuteAsync(
            "INSERT INTO Documents (DocumentType, UpdatedUtcTime) VALUES ('hsaHyeKteG', @time)", new { time });

        Assert.Null(await server.Get<DocumentFingerprintProvider>().ComputeFingerprintAsync());
        await AddDocument("2024-03-05 18:30:00");
        var first = await server.Get<DocumentFingerprintProvider>().ComputeFingerprintAsync();
        await AddDocument("2024-03-05 07:15:00");
        var second = await server.Get<DocumentFingerprintProvider>().ComputeFingerprintAsync();

        Assert.Equal(first, second);
        // The fingerprint starts with the base64 of the day number's bytes, then "::".
        // BitConverter uses the machine's byte order.
        Assert.StartsWith(Convert.ToBase64String(BitConverter.GetBytes(new DateOnly(2024, 3, 5).DayNumber)) + "::", first);
    }

    [Fact]
    public void LicenseKeyHash_IsBase64Md5()
    {
        // The expected hash of "abc" is fixed. Any change to the hashing or encoding fails here.
        Assert.Equal("kAHHuPzBC9QOgt10VAS/im==", LicenseKeyHashGenerator.GenerateHash("abc"));
    }

    [Fact]
    public void LicenseKeyParse_BlankIsNull()
    {
        // A key of only whitespace gives null.
        Assert.Null(LicenseKey.Parse("  "));
    }

    [Fact]
    public void SecureSettings_RefusesLevelOutOfRange()
    {
        // A Level of 0 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => new SecureSettings { Level = 0 });
    }

    [Fact]
    public void SecureSettings_ReadsItsXmlFields()
    {
        var settings = new SecureSettings();
        settings.LoadFromXmlString("<MailSmtp><StmpUserName>name</StmpUserName><StmpPassword>place</StmpPassword>"
            + "<SmtpSettings.Port>8080</SmtpSettings.Port><SmtpSettings.LoginType>Basic</SmtpSettings.LoginType>"
            + "<SmtpSettings.UsernameWithDomain>false</SmtpSettings.UsernameWithDomain><SmtpSettings.SslEnabled>true</SmtpSettings.SslEnabled></MailSmtp>");

        // Each XML element sets one property, and the tuple follows the element order.
        Assert.Equal(("name", "place", 8080, ILicenseCipherKey.Basic, false, true),
            (settings.Name, settings.Location, settings.Level, settings.Mode, settings.IsHidden, settings.IsEnabled));
    }
}
