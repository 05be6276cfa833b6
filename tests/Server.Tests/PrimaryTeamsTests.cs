using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class PrimaryTeamsTests
{
    [Fact]
    public async Task StartupService_UpdatesPrimaryTeams_AfterStart_AndAfterTeamSaves()
    {
        using var server = new TestServer();
        // Without the observer, the teams saved below leave only the startup service's run, 10 s after start.
        server.Get<PrimaryTeamSavedObserver>().Stop();
        var users = server.Get<IUserDatabase>();
        var teams = server.Get<TeamDatabase>();
        // Users are stored as ann, bob, cid. The expected lists rely on GetAllUsersAsync returning
        // them in that order.
        var ann = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "ann", "ann", "Ann"));
        var bob = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "bob", "bob", "Bob"));
        var cid = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "cid", "cid", "Cid"));
        var one = await teams.SaveAsync(new Team { Name = "One", Members = [new() { UserId = ann.UserId }, new() { UserId = bob.UserId }] });
        var two = await teams.SaveAsync(new Team
        {
            Name = "Two", Members = [new() { UserId = ann.UserId }, new() { UserId = bob.UserId }, new() { UserId = cid.UserId, EnvironmentId = 5 }]
        });
        await users.SaveAsync(bob.SetPrimaryTeamId(two.TeamId));
        await users.SaveAsync(cid.SetPrimaryTeamId(two.TeamId));

        // Expected result: ann in One, bob kept in Two, and cid without a primary team.
        await WaitForPrimaryTeamsAsync(users, one.TeamId, two.TeamId, null);
        server.Get<PrimaryTeamSavedObserver>().Start();
        // With the observer running again, removing bob from Two moves his primary team to One.
        await teams.SaveAsync(two.RemoveMember(bob.UserId));
        await WaitForPrimaryTeamsAsync(users, one.TeamId, one.TeamId, null);
    }

    [Fact]
    public async Task Scheduler_RunsOnceAfterTheLastDelay_AndStops()
    {
        using var server = new TestServer();
        server.Get<PrimaryTeamSavedObserver>().Stop();
        var scheduler = server.Get<PrimaryTeamUpdaterScheduler>();
        var users = server.Get<IUserDatabase>();
        var ann = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "ann", "ann", "Ann"));
        var team = await server.Get<TeamDatabase>().SaveAsync(new Team { Name = "One", Members = [new() { UserId = ann.UserId }] });

        // The one-hour schedule replaces the 100 ms one, so nothing runs within the next second.
        scheduler.Schedule(TimeSpan.FromMilliseconds(100));
        scheduler.Schedule(TimeSpan.FromHours(1));
        await Task.Delay(1000);
        Assert.Null(Assert.Single(await users.GetAllUsersAsync()).PrimaryTeamId);
        // A new short delay replaces the hour, so the update runs.
        scheduler.Schedule(TimeSpan.FromMilliseconds(100));
        await WaitForPrimaryTeamsAsync(users, team.TeamId);
        await scheduler.StopAsync();
    }

    [Fact]
    public void GroupByPrimaryTeam_GroupsByTheUsersPrimaryTeam_AndDropsUsersWithoutOne()
    {
        var teamById = new[] { new Team { TeamId = 1 }, new Team { TeamId = 2 } }.ToDictionary(x => x.TeamId);
        // "d" has no team and team 3 of "e" is unknown, so both are dropped.
        var items = new[] { (Item: "a", TeamId: (int?)1), ("b", 2), ("c", 1), ("d", null), ("e", 3) };

        var groups = items.GroupByPrimaryTeam(x => new ServerUser { PrimaryTeamId = x.TeamId }, teamById);

        Assert.Equal(["1:a,c", "2:b"], groups.Select(x => x.Key.TeamId + ":" + string.Join(",", x.Select(i => i.Item))));
    }

    private static async Task WaitForPrimaryTeamsAsync(IUserDatabase users, params int?[] primaryTeamIds)
    {
        // Polls up to 150 times at 100 ms, about 15 s. The final assert then fails showing the
        // actual values.
        for (var i = 0; i < 150 && !(await users.GetAllUsersAsync()).Select(x => x.PrimaryTeamId).SequenceEqual(primaryTeamIds); i++)
        {
            await Task.Delay(100);
        }
        Assert.Equal(primaryTeamIds, (await users.GetAllUsersAsync()).Select(x => x.PrimaryTeamId));
    }
}
