using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Web;
using Server.Shell;

namespace Server.Tests;

/// <summary>
/// Starts the real server on a new data folder and checks what it leaves on disk and over HTTP.
/// </summary>
public class ServerStartTests
{
    [Fact]
    public async Task Start_AnswersHttpAtTheUrl_AndStops()
    {
        using var server = new TestServer();
        var url = server.Start();

        Assert.Equal(server.Arguments.Url, url);
        Assert.True(File.Exists(Path.Combine(server.DataDir, "Server.db")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(server.DataDir, "Logs")));
        using var http = new HttpClient();
        // A 404 rather than a connection error shows the host is listening at the URL; the root
        // path itself has no handler.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync(url + "/")).StatusCode);

        server.Controller.Stop("test");
        // After Stop the port no longer accepts connections, so the request fails instead of
        // getting a status code.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(url + "/"));
    }

    [Fact]
    public void DataProtectionKeys_AreStoredEncrypted_AndReadByTheNextStart()
    {
        // Both starts share this folder, so the second start reads the keys the first one wrote.
        var dataDir = Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));
        string Protect(Func<IDataProtector, string> use)
        {
            using var server = new TestServer(dataDir);
            var webHost = server.Get<IWebHost>();
            webHost.Initialize<Startup>([], new Oblatix.ManicTime.Shared.Logging.FileLoggerWriter(dataDir));
            webHost.Start();
            try
            {
                return use(webHost.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test"));
            }
            finally
            {
                webHost.Stop("test");
                ((IDisposable)webHost).Dispose();
            }
        }

        var protectedPayload = Protect(protector => protector.Protect("payload"));

        var keyFile = Assert.Single(Directory.GetFiles(Path.Combine(dataDir, "UiKeys")));
        // The stored key file does not parse as XML, which shows it was written encrypted.
        Assert.ThrowsAny<System.Xml.XmlException>(() => XElement.Load(keyFile));
        // Only works if the second host found and decrypted the key from the first run.
        Assert.Equal("payload", Protect(protector => protector.Unprotect(protectedPayload)));
    }

    [Theory]
    [InlineData("")]
    [InlineData("../key")]
    [InlineData("key.xml")]
    public void StoreElement_RefusesEmptyOrUnusableNames(string name)
    {
        using var server = new TestServer();
        var repository = server.Get<DirectoryXmlRepository>();

        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), name));
        // The name is refused before anything is written, so not even the keys folder is created.
        Assert.False(Directory.Exists(Path.Combine(server.DataDir, "UiKeys")));
    }
}
