using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.ExceptionHandling;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UsersTests
{
    [Fact]
    public async Task UserDatabase_StoresAndFindsPasswordUsers_ByTypeAndLowerCasedKey()
    {
        using var server = new TestServer();
        var users = server.Get<IUserDatabase>();
        var hasher = server.Get<PasswordHasher>();
        var resetDate = new DateTime(2026, 5, 1, 10, 0, 0);
        var ann = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "ann", "Ann", "Ann A", password: hasher.HashPassword("pw")) with
        {
            PasswordResetDate = resetDate, Archived = true, PrimaryTeamId = 3
        });
        await users.SaveAsync(ServerUser.CreateNew("ManicTime", "bob", "Bob", "Bob B", lockSecret: "x"));

        var found = Assert.Single(await users.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", "Ann".ToLower())));
        Assert.Equal(ann, found);
        Assert.True(hasher.VerifyHashedPassword(found.Password, "pw"));
        Assert.False(hasher.VerifyHashedPassword(found.Password, "wrong"));
        Assert.Equal((resetDate, true, 3), (found.PasswordResetDate.Value, found.Archived, found.TeamId.Value));
        Assert.Equal(["Bob"], (await users.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false })).Select(x => x.Username));
        Assert.Equal(2, (await users.GetAllUsersAsync(true)).Count);
        Assert.Single(await users.GetAllUsersAsync(false));
        await Assert.ThrowsAsync<Microsoft.Data.Sqlite.SqliteException>(() => users.SaveAsync(ServerUser.CreateNew("ManicTime", "ann", "Ann2", "")));
    }

    [Fact]
    public async Task AuthorizationToken_AllowsEverything_OnlyToAdministrators()
    {
        using var server = new TestServer();
        var users = server.Get<IUserDatabase>();
        var roles = server.Get<ServerRoleDatabase>();
        var admin = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "admin", "admin", "Admin"));
        var user = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "user", "user", "User"));
        await server.Get<Database>().ExecuteAsync("INSERT INTO ServerRoleUsers (ServerRoleId, UserId) VALUES (1, @UserId)", admin);
        var accessor = server.Get<IAuthorizationTokenAccessor>();

        using (server.Get<IUserContextScopeFactory>().Create(new UserContext(admin, await roles.GetAuthorizationTokenAsync(admin.UserId), [])))
        {
            Assert.Equal(admin, server.Get<IUserAccessor>().User);
            Assert.All(Enum.GetValues<Operation>(), x => accessor.Token.AssertAuthorized(x));
        }

        using (server.Get<IUserContextScopeFactory>().Create(new UserContext(user, await roles.GetAuthorizationTokenAsync(user.UserId), [])))
        {
            Assert.False(accessor.Token.IsAuthorized(Operation.ShowAllUsers));
            Assert.Throws<OperationNotAuthorizedException>(() => accessor.Token.AssertAuthorized(Operation.ReadSettings));
        }

        Assert.Null(server.Get<IUserAccessor>().User);
        Assert.Same(AuthorizationToken.NotSet, accessor.Token);
    }

    [Fact]
    public async Task TeamDatabase_SavesTeamsWithMembers_AndRemovesMembers()
    {
        using var server = new TestServer();
        var teams = server.Get<TeamDatabase>();
        var team = await teams.SaveAsync(new Team { Name = "A", Members = [new() { UserId = 1 }, new() { UserId = 2, EnvironmentId = 7 }] });
        await teams.SaveAsync(new Team { Name = "B" });

        await teams.SaveAsync(team.RemoveMember(1));

        var all = await teams.GetAllAsync();
        Assert.Equal(["A", "B"], all.Select(x => x.Name));
        Assert.Equal(new TeamMember { UserId = 2, EnvironmentId = 7 }, Assert.Single(all[0].Members));
        Assert.Empty(all[1].Members);
    }
}
