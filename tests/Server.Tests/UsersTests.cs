using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UsersTests
{
    /// <summary>
    /// Writes straight through IUserDatabase, bypassing UserService's checks. change edits the new
    /// user before saving, and name defaults to key for both name fields.
    /// </summary>
    private static async Task<ServerUser> Save(TestServer server, string type, string key, string name = null, Func<ServerUser, ServerUser> change = null) =>
        await server.Get<IUserDatabase>().SaveAsync((change ?? (x => x))(ServerUser.CreateNew(type, key, name ?? key, name ?? key)));

    private static async Task<ServerUser> Read(TestServer server, int userId) =>
        (await server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(userId))).SingleOrDefault();

    /// <summary>
    /// Only the lock secrets are stored by creation. The returned sources add the password, token
    /// and cookie that unlocking will use.
    /// </summary>
    private static async Task<(TestServer, UserService, ManicTimeUser, ManicTimeUser)> CreateAnnAndBob()
    {
        var server = new TestServer();
        var service = server.Get<UserService>();
        var ann = (ManicTimeUser)service.CreateUserSource("Ann@example.com", "Ann", lockSecret: "lock-a");
        var bob = (ManicTimeUser)service.CreateUserSource("bob", "Bob", lockSecret: "lock-b");
        await service.CreateUserAsync(ann);
        await service.CreateUserAsync(bob);
        return (server, service, ann with { Password = "pw-a", Token = "token-a", CookieSecret = "cookie-a" },
            bob with { Password = "pw-b", Token = "token-b", CookieSecret = "cookie-b" });
    }

    [Fact]
    public async Task CreateUser_StoresLockedAndArchived_AndUnlockSetsSecrets()
    {
        var (server, service, ann, bob) = await CreateAnnAndBob();
        using var _ = server;
        var stored = await service.GetAsync(ann);
        // The key is the username in lower case, while the username keeps its case. The lock
        // secret is stored encrypted, and a new user starts archived.
        Assert.Equal(("ann@example.com", "Ann@example.com", "Ann", "lock-a", true),
            (stored.UserKey, stored.Username, stored.Name, TripleDesCrypto.Decrypt(stored.LockSecret), stored.Archived));
        // Creating without a lock secret is refused, and so is a name ending in '@' even with one.
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateUserAsync(service.CreateUserSource("carl")));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateUserAsync(service.CreateUserSource("carl@", lockSecret: "l")));

        // A wrong lock secret answers null, but a missing password throws.
        Assert.Null(await service.UnlockUserAsync(ann with { LockSecret = "wrong" }, default));
        await Assert.ThrowsAsync<ArgumentException>(() => service.UnlockUserAsync(ann with { Password = null }, default));
        var unlocked = await service.UnlockUserAsync(ann, default);

        // Unlocking clears the lock secret, hashes the password and stores the token and cookie
        // encrypted.
        Assert.Null(unlocked.LockSecret);
        Assert.True(server.Get<PasswordHasher>().VerifyHashedPassword(unlocked.Password, "pw-a"));
        Assert.Equal(("token-a", "cookie-a"), (TripleDesCrypto.Decrypt(unlocked.Token), TripleDesCrypto.Decrypt(unlocked.CookieSecret)));
        // Unlocking Ann leaves Bob locked.
        Assert.NotNull((await service.GetAsync(bob)).LockSecret);
    }

    [Fact]
    public async Task LockUser_StoresTheLockSecret()
    {
        var (server, service, ann, bob) = await CreateAnnAndBob();
        using var _ = server;
        await service.UnlockUserAsync(ann, default);

        var locked = await service.LockUserAsync(ann with { LockSecret = "again" }, default);

        Assert.Equal("again", TripleDesCrypto.Decrypt(locked.LockSecret));
        Assert.Equal("lock-b", TripleDesCrypto.Decrypt((await service.GetAsync(bob)).LockSecret));
        // An unknown user answers null; a missing lock secret throws.
        Assert.Null(await service.LockUserAsync(new ManicTimeUser("nobody", LockSecret: "x"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => service.LockUserAsync(ann with { LockSecret = null }, default));
    }

    [Fact]
    public async Task ForgetAndResetPassword_OnlyForUnlockedUsers_WithTheResetSecret()
    {
        var (server, service, ann, bob) = await CreateAnnAndBob();
        using var _ = server;
        await service.UnlockUserAsync(ann, default);
        var reset = ann with { PasswordResetSecret = "reset-a", PasswordResetDate = DateTime.UtcNow, Password = "new-a" };

        // Only unlocked users can start a reset. Bob is still locked, so his attempt answers null.
        var forgotten = await service.ForgetPasswordAsync(reset);

        Assert.Equal("reset-a", TripleDesCrypto.Decrypt(forgotten.PasswordResetSecret));
        Assert.Null(await service.ForgetPasswordAsync(bob with { PasswordResetSecret = "reset-b", PasswordResetDate = DateTime.UtcNow }));
        // A reset secret without a reset date is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ForgetPasswordAsync(ann with { PasswordResetSecret = "r" }));
        Assert.Null(await service.ResetPasswordAsync(reset with { PasswordResetSecret = "wrong" }, default));

        var done = await service.ResetPasswordAsync(reset, default);

        Assert.True(server.Get<PasswordHasher>().VerifyHashedPassword(done.Password, "new-a"));
        // A completed reset clears both the reset secret and its date.
        Assert.Equal((null, null), (done.PasswordResetSecret, done.PasswordResetDate));
        // Resetting also requires a token.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ResetPasswordAsync(reset with { Token = null }, default));
    }

    [Fact]
    public async Task ResetPasswordHard_SetsPasswordTokenAndCookie()
    {
        var (server, service, ann, bob) = await CreateAnnAndBob();
        using var _ = server;

        // A hard reset also works on a locked user such as Bob.
        var reset = await service.ResetPasswordHardAsync(bob with { Password = "hard", Token = "t2" }, default);

        Assert.True(server.Get<PasswordHasher>().VerifyHashedPassword(reset.Password, "hard"));
        Assert.Equal("t2", TripleDesCrypto.Decrypt(reset.Token));
        Assert.Null((await service.GetAsync(ann)).Password);
        Assert.Null(await service.ResetPasswordHardAsync(new ManicTimeUser("nobody", null, "p", "t", "c"), default));
        // An empty cookie secret is refused like a missing one.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ResetPasswordHardAsync(ann with { CookieSecret = "" }, default));
    }

    [Fact]
    public async Task RemoveAllExpiredPasswordResets_ClearsResetsOlderThanADay()
    {
        using var server = new TestServer();
        // Two days old is past the cutoff and one hour old is not. The fresh row must come back
        // entirely unchanged, not only keep its secret.
        var old = await Save(server, "ManicTime", "old", change: x => x.ForgetPassword("s", DateTime.UtcNow.AddDays(-2)));
        var fresh = await Save(server, "ManicTime", "fresh", change: x => x.ForgetPassword("s", DateTime.UtcNow.AddHours(-1)));

        await server.Get<UserService>().RemoveAllExpiredPasswordResetsAsync(default);

        Assert.Null((await Read(server, old.UserId)).PasswordResetSecret);
        Assert.Equal(fresh, await Read(server, fresh.UserId));
    }

    [Fact]
    public async Task ChangeUserEmail_RenamesPasswordUsers_AndSetsWindowsUsersEmail()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        var ann = await Save(server, "ManicTime", "ann", change: x => x.ResetPasswordHard("hash", "token", "cookie"));
        var win = await Save(server, "Windows", "S-1-5-21", "DOM\\win");

        await service.ChangeUserEmailAsync(ann.UserId, "ann@example.com");
        await service.ChangeUserEmailAsync(win.UserId, "win@example.com");

        var changed = await Read(server, ann.UserId);
        // For a password user the username and key follow the new email, and the password hash is
        // kept. The token is replaced, so the old one stops working.
        Assert.Equal(("ann@example.com", "ann@example.com", "hash"), (changed.Username, changed.UserKey, changed.Password));
        Assert.NotEqual(ann.Token, changed.Token);
        // A Windows user keeps the username and only gets the email.
        Assert.Equal(("win@example.com", "DOM\\win"), ((await Read(server, win.UserId)).Email, (await Read(server, win.UserId)).Username));
        // An unknown id and an unsupported user type fail with different exceptions.
        await Assert.ThrowsAsync<NotFoundException>(() => service.ChangeUserEmailAsync(99, "x@y.z"));
        var local = await Save(server, "Local", "l@x.com");
        await Assert.ThrowsAsync<UserNotFoundException>(() => service.ChangeUserEmailAsync(local.UserId, "x@y.z"));
    }

    [Fact]
    public async Task ChangeUserEmail_WithCapitals_StillSignsIn_AndIsFound()
    {
        using var server = new TestServer();
        var url = server.Start();
        var service = server.Get<UserService>();
        var source = (ManicTimeUser)service.CreateUserSource("nora", "Nora", "pw", "token", "cookie", "lock");
        await service.CreateUserAsync(source);
        var nora = await service.UnlockUserAsync(source, default);

        // Mixed case in the email must not stop sign-in under either casing or lookup by name.
        await service.ChangeUserEmailAsync(nora.UserId, "Nora.Q@Example.com");

        using var http = new HttpClient();
        foreach (var username in new[] { "nora.q@example.com", "Nora.Q@Example.com" })
        {
            var response = await http.PostAsync(url + "/oauth/token",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = username, ["password"] = "pw" }));
            Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
        }

        Assert.Equal(nora.UserId, (await service.GetAsync(new ManicTimeUser("Nora.Q@Example.com"))).UserId);
    }

    [Fact]
    public async Task SetMailError_OnlyOnLockedPasswordUsers()
    {
        var (server, service, ann, bob) = await CreateAnnAndBob();
        using var _ = server;
        var bobId = (await service.GetAsync(bob)).UserId;
        var annId = (await service.UnlockUserAsync(ann, default)).UserId;

        await service.SetMailErrorAsync(bobId, "mailbox full", default);

        Assert.Equal("mailbox full", (await Read(server, bobId)).MailError);
        // Mail errors are accepted only for locked password users. An unlocked user and a locked
        // Windows user throw InvalidOperationException, but an unknown id throws
        // ArgumentException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetMailErrorAsync(annId, "x", default));
        await Assert.ThrowsAsync<ArgumentException>(() => service.SetMailErrorAsync(99, "x", default));
        var win = await Save(server, "Windows", "S-1", change: x => x.Lock("l"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetMailErrorAsync(win.UserId, "x", default));
    }

    [Fact]
    public async Task SetPrimaryTeam_DisableAndDeactivate_AreStored()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        var ann = await Save(server, "ManicTime", "ann");
        var bob = await Save(server, "ManicTime", "bob");

        // No team is saved here, so the id is stored as given. Only Ann's row changes.
        Assert.Equal(4, (await service.SetPrimaryTeamAsync(ann.UserId, 4, default)).PrimaryTeamId);
        Assert.Null((await Read(server, bob.UserId)).PrimaryTeamId);
        // An unknown user answers null instead of throwing.
        Assert.Null(await service.SetPrimaryTeamAsync(99, 4, default));
        // Disabling and deactivating both leave the user archived.
        Assert.True((await service.DisableUserAsync(ann)).Archived);
        Assert.True((await service.DeactivateAsync(bob, default)).Archived);
        Assert.True((await Read(server, bob.UserId)).Archived);
        Assert.Null(await service.DisableUserAsync(ServerUser.CreateNew("ManicTime", "nobody", "", "")));
    }

    [Fact]
    public async Task GetOrCreateUsers_StoresEachSourceOnce_AndGetFindsThem()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        // Saved before any user exists with member id 1. The Teams check below relies on the first
        // created user getting that id.
        await server.Get<TeamDatabase>().SaveAsync(new Team { Name = "T", Members = [new() { UserId = 1 }] });
        IUserSource[] sources =
        [
            new LocalUserSource("Ann@example.com"), new ManicTimeAdaptiveApiUserSource("bob@example.org", true), new ManicTimeUser("carl"),
            new AzureAdUserSource(Guid.NewGuid(), "dan@example.net", "contoso", "Dan D"), new ManicTimeUser("eve@example.com")
        ];

        var first = await service.GetOrCreateUsersAsync(sources, default);
        // The second call finds every source again, so the ids repeat and exactly 5 users exist.
        var again = await service.GetOrCreateUsersAsync(sources, default);

        Assert.Equal(first.Select(x => x.UserId), again.Select(x => x.UserId));
        Assert.Equal(5, (await server.Get<IUserDatabase>().GetAllUsersAsync()).Length);
        // The user type comes from the kind of source, so the same ManicTime type appears for both
        // ManicTime sources.
        Assert.Equal(["Local", "AdaptiveApi", "ManicTime", "AzureAd", "ManicTime"], first.Select(x => x.UserType));
        Assert.Equal(("Ann@example.com", "example.com", true), (first[0].Email, first[0].Domain, first[1].RestrictedWebRole.Value));
        Assert.Equal("Dan D", again[3].FullName);
        Assert.Equal(first[2], await service.GetAsync(sources[2]));
        // Exactly one notifications row exists for the new user even after two calls.
        Assert.Single(await server.Get<Database>().QueryAsync<long>("SELECT UserId FROM Notifications WHERE UserId = @UserId", first[0]));
        await service.SetPrimaryTeamAsync(first[0].UserId, 1, default);
        Assert.Equal([new TeamUser(1, first[0].UserId)], (await service.GetOrCreateUserAsync(sources[0], default)).Teams);

        await Save(server, "Windows", "S-1", "DOM\\fay", x => x with { Email = "fay@example.com" });
        // A password source whose name is another user's email is refused instead of being matched
        // to that user.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetOrCreateUserAsync(new ManicTimeUser("fay@example.com"), default));
    }

    [Fact]
    public async Task GetOrCreateUser_WithAPasswordUsersName_ReturnsTheUserOfItsOwnSource()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        var tom = await Save(server, "ManicTime", "tom@example.com");

        // Local and AzureAd sources with a password user's name get users of their own type. The
        // password user is left untouched.
        foreach (var source in new IUserSource[] { new LocalUserSource("tom@example.com"), new AzureAdUserSource(Guid.NewGuid(), "tom@example.com", "example.com", "Tom") })
        {
            var first = (await service.GetOrCreateUserAsync(source, default)).User;
            var again = (await service.GetOrCreateUserAsync(source, default)).User;
            Assert.Equal((source.UserType, source.UserKey, first.UserId), (again.UserType, again.UserKey, again.UserId));
        }

        Assert.Equal(tom, await Read(server, tom.UserId));
    }

    [Fact]
    public async Task DeleteById_RemovesLeaveDataAndMemberships_OfThatUserOnly()
    {
        using var server = new TestServer();
        var db = server.Get<Database>();
        var ann = await Save(server, "ManicTime", "ann");
        var bob = await Save(server, "ManicTime", "bob");
        foreach (var user in new[] { ann, bob })
        {
            await db.ExecuteAsync("""
                INSERT INTO AnnualLeaves (ReceivingUserId) VALUES (@UserId); INSERT INTO LeaveRequests (UserId) VALUES (@UserId);
                INSERT INTO LeaveTypes (UserId) VALUES (@UserId); INSERT INTO ServerRoleUsers VALUES (1, @UserId);
                """, user);
        }

        await server.Get<TeamDatabase>().SaveAsync(new Team { Members = [new() { UserId = ann.UserId }, new() { UserId = bob.UserId }] });

        // Deleting by id removes the leave data, roles and team memberships of that user only.
        await server.Get<UserService>().DeleteAsync(ann.UserId, default);

        Assert.Null(await Read(server, ann.UserId));
        Assert.NotNull(await Read(server, bob.UserId));
        foreach (var table in new[] { "AnnualLeaves WHERE ReceivingUserId", "LeaveRequests WHERE UserId", "LeaveTypes WHERE UserId", "ServerRoleUsers WHERE UserId", "TeamMembers WHERE UserId" })
        {
            // The last word of each entry is the column, so "AnnualLeaves WHERE ReceivingUserId"
            // selects ReceivingUserId from AnnualLeaves where ReceivingUserId IN (@a, @b).
            Assert.Equal([bob.UserId], (await db.QueryAsync<int>($"SELECT {table.Split(' ')[^1]} FROM {table} IN (@a, @b)", new { a = ann.UserId, b = bob.UserId })));
        }
    }

    [Fact]
    public async Task FullDelete_RemovesEverythingOfTheUser_AndKeepsTheOthers()
    {
        using var server = new TestServer();
        var db = server.Get<Database>();
        var ann = await Save(server, "ManicTime", "ann");
        var bob = await Save(server, "ManicTime", "bob");
        const string tables = "Timelines,Notifications,AnnualLeaves,Assignments,WorkTimeSettingsCustomUsers,LeaveRequests,ServerRoleUsers";
        foreach (var user in new[] { ann, bob })
        {
            await db.ExecuteAsync("""
                INSERT INTO Timelines VALUES ('t' || @UserId, @UserId); INSERT INTO Notifications (UserId, Type, Created) VALUES (@UserId, 'x', 'now');
                INSERT INTO AnnualLeaves (ReceivingUserId) VALUES (@UserId); INSERT INTO Assignments (UserId) VALUES (@UserId);
                INSERT INTO WorkTimeSettingsCustomUsers (UserId) VALUES (@UserId); INSERT INTO LeaveRequests (UserId) VALUES (@UserId);
                INSERT INTO ServerRoleUsers VALUES (1, @UserId);
                """, user);
            Directory.CreateDirectory(Path.Combine(server.DataDir, "Screenshots", user.UserId.ToString()));
            using var updater = await server.AppSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId));
            updater.Set("report/day", 1);
            await updater.CommitAsync();
        }

        await server.Get<TeamDatabase>().SaveAsync(new Team { Members = [new() { UserId = ann.UserId }, new() { UserId = bob.UserId }] });

        // The overload taking the user also removes timelines, notifications, assignments, work
        // time settings, the screenshots folder and the user's settings.
        await server.Get<UserService>().DeleteAsync(ann, default);

        Assert.Null(await Read(server, ann.UserId));
        foreach (var table in tables.Split(',').Append("TeamMembers"))
        {
            // AnnualLeaves is the only table here keyed by ReceivingUserId.
            var column = table == "AnnualLeaves" ? "ReceivingUserId" : "UserId";
            Assert.Equal([bob.UserId], await db.QueryAsync<int>($"SELECT {column} FROM {table}"));
        }

        Assert.Equal([bob.UserId.ToString()], Directory.GetDirectories(Path.Combine(server.DataDir, "Screenshots")).Select(Path.GetFileName));
        using (var annSettings = await server.AppSettings.GetUpdaterAsync(SettingsScopes.User(ann.UserId)))
        {
            // Ann's settings scope still opens, but it holds no keys.
            Assert.Empty(annSettings.GetAllRootKeys());
        }

        using var bobSettings = await server.AppSettings.GetUpdaterAsync(SettingsScopes.User(bob.UserId));
        Assert.Equal(1, bobSettings.Get<int>("report/day"));
    }

    [Fact]
    public async Task RemoveAllDeletedUserReferences_RemovesOnlyReferencesToUsersNoLongerStored()
    {
        using var server = new TestServer();
        var db = server.Get<Database>();
        var ann = await Save(server, "ManicTime", "ann");
        // Id 99 has no stored user. The NULL row belongs to no user and must survive.
        await db.ExecuteAsync("INSERT INTO LeaveTypes (UserId) VALUES (@UserId), (99), (NULL); INSERT INTO ServerRoleUsers VALUES (1, @UserId), (1, 99)", ann);
        await server.Get<TeamDatabase>().SaveAsync(new Team { Members = [new() { UserId = ann.UserId }, new() { UserId = 99 }] });

        await server.Get<UserService>().RemoveAllDeletedUserReferencesAsync(default);

        // coalesce turns the kept NULL into 0 so it can be compared.
        Assert.Equal([ann.UserId, 0], await db.QueryAsync<int>("SELECT coalesce(UserId, 0) FROM LeaveTypes"));
        Assert.Equal([ann.UserId], await db.QueryAsync<int>("SELECT UserId FROM ServerRoleUsers"));
        Assert.Equal([ann.UserId], (await server.Get<TeamDatabase>().GetAllAsync())[0].Members.Select(x => x.UserId));
    }

    [Fact]
    public async Task RenameDuplicateUsernames_RenamesAllButOneWindowsUserOfAName()
    {
        using var server = new TestServer();
        var first = await Save(server, "Windows", "S-1", "DOM\\joe");
        var second = await Save(server, "Windows", "S-2", "dom\\JOE");
        var third = await Save(server, "Windows", "S-3", "DOM\\Joe");
        var other = await Save(server, "ManicTime", "dom\\joe");

        await server.Get<UserService>().RenameDuplicateUsernames(default);

        // Names that differ only in case count as duplicates among Windows users. The first saved
        // keeps its name and later ones get "_old", then "_old1". The password user with the same
        // name is not touched.
        Assert.Equal(["DOM\\joe", "dom\\JOE_old", "DOM\\Joe_old1", "dom\\joe"],
            await Task.WhenAll(new[] { first, second, third, other }.Select(async x => (await Read(server, x.UserId)).Username)));
    }

    [Fact]
    public async Task RenameDuplicateUsernamesAsync_GivesEachMemberOfADuplicateAccountNameItsOwnNumber()
    {
        using var server = new TestServer();
        // "Joe" and "joe " match once case and trailing spaces are ignored, while "joe-2" already
        // exists in the same domain.
        var users = await Task.WhenAll(new[] { "Joe", "joe ", "joe-2" }.Select((account, i) =>
            Save(server, "Windows", "S-" + i, "DOM\\joe" + i, x => x with { Domain = "DOM", AccountName = account })));

        await server.Get<UserService>().RenameDuplicateUsernamesAsync(default);

        // Every member of a duplicate account name is renumbered, and the numbering continues
        // after the existing "joe-2".
        Assert.Equal(["joe-3", "joe-4", "joe-2"], await Task.WhenAll(users.Select(async x => (await Read(server, x.UserId)).AccountName)));
    }

    [Fact]
    public async Task WindowsUser_WithoutADetailsLookup_HasNoDetails() =>
        Assert.Null(await new WindowsUser("S-1", "DOM\\joe").GetUserDetailsAsync(TimeSpan.FromSeconds(30), default));

    [Fact]
    public async Task AllowedOperations_DependOnCurrentUser_ArchivingAndUserType()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        var ann = await Save(server, "ManicTime", "ann");
        var bob = await Save(server, "ManicTime", "bob", change: x => x.Archive());
        var win = await Save(server, "Windows", "S-1");

        // Ann is the current user in this call.
        var operations = await service.GetAllowedOperationsAsync([ann, bob, win], ann.UserId);

        // The current user may not delete or deactivate themselves.
        Assert.Equal([ServerUserOperation.ResetPassword], operations[ann.UserId]);
        // An archived password user can be deleted or reset, but not activated, as the last check
        // shows.
        Assert.Equal([ServerUserOperation.Delete, ServerUserOperation.ResetPassword], operations[bob.UserId].Order());
        // A Windows user has no password to reset.
        Assert.Equal([ServerUserOperation.Delete, ServerUserOperation.Deactivate], operations[win.UserId].Order());
        Assert.Equal(operations[win.UserId], await server.Get<IUserService>().GetAllowedOperationsAsync(win, ann.UserId));
        Assert.Equal(operations, await service.GetAllowedUserOperations([ann, bob, win], ann.UserId));
        Assert.True(await service.CheckAllowedOperationsAsync(win, ann.UserId, ServerUserOperation.Deactivate));
        Assert.False(await service.CanUserPerformOperationsAsync(ann.UserId, bob, ServerUserOperation.Activate));
        // A user listed twice is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => service.GetAllowedOperationsAsync([ann, ann], bob.UserId));
    }

    [Fact]
    public async Task LicenceSeatChecks_WithoutALicence_LeaveNoSeatFree()
    {
        using var server = new TestServer();
        var service = server.Get<UserService>();
        await Save(server, "ManicTime", "archived", change: x => x.Archive());

        // With no licence loaded there is no free seat, even when only an archived user exists.
        Assert.False(await service.IsUserCountBelowLicenseLimitAsync());
        // Restricted access is reported while only archived users are stored; one active user ends
        // it.
        Assert.True(await service.UserIsRestrictedAccessAsync(default));
        await Save(server, "ManicTime", "active");
        Assert.False(await service.UserIsRestrictedAccessAsync(default));
    }

    /// <summary>
    /// Without multitenancy an administrator sees everyone and others see their team. With
    /// multitenancy only the current user is visible.
    /// </summary>
    [Theory]
    [InlineData(false, false, "ann,bob")]
    [InlineData(true, false, "ann,bob,carl")]
    [InlineData(false, true, "ann")]
    [InlineData(true, true, "ann")]
    public async Task VisibleUsers_NarrowedByTeamAndMultitenancy(bool administrator, bool multitenancy, string visible)
    {
        using var server = new TestServer();
        var ann = await Save(server, "ManicTime", "ann");
        var bob = await Save(server, "ManicTime", "bob");
        await Save(server, "ManicTime", "carl");
        await server.Get<TeamDatabase>().SaveAsync(new Team { Members = [new() { UserId = ann.UserId }, new() { UserId = bob.UserId }] });
        using (var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("multitenancy/enabled", multitenancy);
            await updater.CommitAsync();
        }

        var checker = server.Get<VisibleUsersChecker>();
        // Makes Ann the current user until the scope is disposed at the end of the test.
        using var _ = server.Get<IUserContextScopeFactory>().Create(new UserContext(ann, new AuthorizationToken(administrator), []));

        Assert.Equal(visible, string.Join(",", (await checker.GetAllUsersVisibleToCurrentUserAsync()).Select(x => x.Username)));
        Assert.Equal(visible == "ann" ? [] : [bob], await checker.GetUsersVisibleToCurrentUserAsync([bob.UserId]));
        Assert.Equal([ann], await checker.GetUsersVisibleToCurrentUserAsync([ann.UserId]));
        // No ids in gives no users out.
        Assert.Empty(await checker.GetUsersVisibleToCurrentUserAsync([]));
    }
}
