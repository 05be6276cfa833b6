using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// Sign-in, authorisation and the settings endpoints of the started server, with the password users
/// admin (in the administrator role), user (in no role) and locked, created and unlocked by UserService.
/// </summary>
public sealed class SignInTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly HttpClient _http = new();
    private readonly string _url;

    public SignInTests()
    {
        _url = _server.Start();
        var service = _server.Get<UserService>();
        foreach (var name in new[] { "admin", "user", "locked" })
        {
            // Each user gets the password "pw" and the token name + "-token"; the token tests
            // below expect "admin-token".
            var source = (ManicTimeUser)service.CreateUserSource(name, name, "pw", name + "-token", "cookie", "lock");
            service.CreateUserAsync(source).Wait();
            // Created users are stored locked, so each one is unlocked with its lock secret to get
            // a usable password and token.
            var user = service.UnlockUserAsync(source, default).Result;
            if (name == "locked")
            {
                // Locking again with a new secret leaves "locked" with a password and a token that
                // both stop working.
                service.LockUserAsync(source with { LockSecret = "again" }, default).Wait();
            }
            else if (name == "admin")
            {
                // This row puts admin in the administrator role that the settings endpoints
                // require; "user" gets no row.
                _server.Get<Database>().ExecuteAsync("INSERT INTO ServerRoleUsers (ServerRoleId, UserId) VALUES (1, @UserId)", user).Wait();
            }
        }
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// "Admin" succeeds, so usernames match regardless of case. A wrong password and a locked user
    /// both answer invalid_grant. Only the password grant is accepted, and a GET has no form at
    /// all.
    /// </summary>
    [Theory]
    [InlineData("POST", "password", "Admin", "pw", HttpStatusCode.OK, null)]
    [InlineData("POST", "password", "admin", "wrong", HttpStatusCode.BadRequest, "invalid_grant")]
    [InlineData("POST", "password", "locked", "pw", HttpStatusCode.BadRequest, "invalid_grant")]
    [InlineData("POST", "client_credentials", "admin", "pw", HttpStatusCode.BadRequest, "unsupported_grant_type")]
    [InlineData("GET", null, null, null, HttpStatusCode.BadRequest, "invalid_request")]
    public async Task Token_AnswersThePasswordGrant(string method, string? grantType, string? username, string? password, HttpStatusCode status, string? error)
    {
        var response = await _http.SendAsync(new HttpRequestMessage(new HttpMethod(method), _url + "/oauth/token")
        {
            Content = method == "GET" ? null : new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = grantType, ["username"] = username, ["password"] = password
            })
        });

        var body = JObject.Parse(await response.Content.ReadAsStringAsync());
        // The token field is present only on success, and it is the token the user was created
        // with.
        Assert.Equal((status, error, error == null ? "admin-token" : null), (response.StatusCode, (string)body["error"], (string)body["token"]));
    }

    [Fact]
    public async Task SignIn_IsRequired_AndSettingsNeedTheAdministratorRole()
    {
        var response = await SendAsync(HttpMethod.Get, "ui-api/screenshotsSettings", null);
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // An anonymous 401 carries a link to the absolute token URL, so a client can find where to
        // sign in.
        var link = JObject.Parse(await response.Content.ReadAsStringAsync())["links"]![0]!;
        Assert.Equal(("manictime/token", _url + "/oauth/token"), ((string)link["rel"], (string)link["href"]));

        // Being signed in is not enough: a user without the role gets 403 from both settings
        // endpoints.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Get, "ui-api/screenshotsSettings", "user-token")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Get, "ui-api/setup", "user-token")).StatusCode);
        // A locked user's token counts as not signed in at all, so the answer is 401 rather than
        // 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, "ui-api/setup", "locked-token")).StatusCode);
    }

    [Fact]
    public async Task ScreenshotsSettings_AreSavedAndReadBack()
    {
        // Before anything is saved, the endpoint reports disabled with no folder and no limit.
        Assert.Equal(Settings(false, null, null), await GetAsync("ui-api/screenshotsSettings"));

        await SendAsync(HttpMethod.Post, "ui-api/screenshotsSettings", "admin-token",
            new() { ["screenshotsEnabled"] = "true", ["path"] = "/shots", ["isPathDefault"] = "false", ["daysLimitValue"] = "30" });
        Assert.Equal(Settings(true, "/shots", 30), await GetAsync("ui-api/screenshotsSettings"));

        // A post that carries only the flag keeps the saved folder and day limit.
        await SendAsync(HttpMethod.Post, "ui-api/screenshotsSettings", "admin-token", new() { ["screenshotsEnabled"] = "false" });
        Assert.Equal(Settings(false, "/shots", 30), await GetAsync("ui-api/screenshotsSettings"));

        // Under OpenIdConnect authentication the saved values are no longer reported.
        await SetAuthenticationTypeAsync("OpenIdConnect");
        Assert.Equal(Settings(false, null, null), await GetAsync("ui-api/screenshotsSettings"));
    }

    [Fact]
    public async Task Setup_ShowsAndDownloadsTheDeploymentFile()
    {
        // The deployment file holds the password encrypted, as the server would write it.
        var deployment = new DeploymentFileDto { Server = new ClientSettingsServerDto { Password = TripleDesCrypto.Encrypt("client-pw") } };
        File.WriteAllText(Path.Combine(_server.DataDir, "deployment.json"), JsonConvert.SerializeObject(deployment));

        // The view leaves the stored password and the server URL empty.
        Assert.Equal(JToken.Parse("{'server':{'url':null,'password':null},'licensing':null,'_override':null}"), await GetAsync("ui-api/setup"));

        var response = await SendAsync(HttpMethod.Post, "ui-api/setup", "admin-token");
        Assert.Equal("attachment", response.Content.Headers.ContentDisposition!.DispositionType);
        var file = JObject.Parse(await response.Content.ReadAsStringAsync());
        // The downloaded copy gets the running server's URL and an override of "forbid".
        Assert.Equal((_url, "forbid"), ((string)file["server"]!["url"], (string)file["_override"]));
    }

    /// <summary>
    /// "Admin" is valid, so the check ignores case. Under Windows authentication a password user's
    /// name is not found.
    /// </summary>
    [Theory]
    [InlineData("ManicTime", "Admin", "Valid")]
    [InlineData("ManicTime", "locked", "Locked")]
    [InlineData("ManicTime", "nobody", "Invalid")]
    [InlineData("ManicTime", "", "Invalid")]
    [InlineData("Windows", "HOST\\admin", "Invalid")]
    public async Task Setup_ChecksTheClientUser(string authenticationType, string clientUsername, string status)
    {
        await SetAuthenticationTypeAsync(authenticationType);

        // Escaped because names can hold '@' and backslashes.
        Assert.Equal(status, (string)await GetAsync("ui-api/setup/checkUser?clientUsername=" + Uri.EscapeDataString(clientUsername)));
    }

    [Fact]
    public async Task Requests_NeedSignIn_AndAnswerUnknownNames()
    {
        var request = new Dictionary<string, string> { ["name"] = "nothing" };
        // Without a token the answer is 401 before the request name is looked at.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.PostAsync(_url + "/ui-api/requests", JsonContent(request))).StatusCode);

        var message = new HttpRequestMessage(HttpMethod.Post, _url + "/ui-api/requests") { Content = JsonContent(request) };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "user-token");
        var response = await _http.SendAsync(message);
        // Any signed-in user gets past sign-in; an unknown name then answers 400 with the name in
        // the message.
        Assert.Equal((HttpStatusCode.BadRequest, "{\"error\":\"Unknown request: nothing\"}"), (response.StatusCode, await response.Content.ReadAsStringAsync()));
    }

    private static JObject Settings(bool enabled, string dir, int? keepDays) => new() { ["enabled"] = enabled, ["dir"] = dir, ["keepDays"] = keepDays };

    private static StringContent JsonContent(object value) => new(JsonConvert.SerializeObject(value), System.Text.Encoding.UTF8, "application/json");

    private async Task SetAuthenticationTypeAsync(string type)
    {
        using var updater = await _server.AppSettings.GetUpdaterForGlobalScopeAsync();
        updater.Set("authentication/type", type);
        await updater.CommitAsync();
    }

    private async Task<JToken> GetAsync(string path)
    {
        var response = await SendAsync(HttpMethod.Get, path, "admin-token");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string token, Dictionary<string, string> form = null)
    {
        var message = new HttpRequestMessage(method, _url + "/" + path) { Content = form == null ? null : new FormUrlEncodedContent(form) };
        // A null token sends the request with no Authorization header, as an anonymous caller
        // would.
        if (token != null)
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return await _http.SendAsync(message);
    }
}
