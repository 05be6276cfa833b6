/*
 * Manages server user records: finding or creating a user when someone signs in from one of
 * several identity sources, refreshing details from directory lookups, renaming colliding account
 * names, and deleting users together with their leave data. GetOrCreateUserAsync is the main path:
 * it resolves a username through the server role database, finds or inserts the row according to
 * the source type, refreshes a stored email or domain, attaches team membership and notifies about
 * new users. A keyed async lock held by the service instance serializes creation for the same
 * username across concurrent calls. The time provider supplies the clock for directory refresh
 * decisions and for the UpdatedFromAd stamps.
 */
using Autofac;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider;
    private readonly LicenseResolver _licenseReader;

    public bool CanEditUsers => true;

    /// <summary>
    /// Keyed by username around the lookup-then-insert path in GetOrCreateUserAsync, so concurrent
    /// callers with the same username wait for each other instead of racing to insert.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

    public UserService(
        IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        // These dependencies are resolved from the service provider instead of being injected;
        // GetRequiredService throws when a type is not registered, so construction then fails.
        _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
        _databaseExecutor = serviceProvider.GetRequiredService<Data.DatabaseExecutor>();
        _activationConfigurationProvider = serviceProvider.GetRequiredService<Features.Licensing.ActivationConfigurationProvider>();
        _userController = serviceProvider.GetRequiredService<UserQuery.UserController>();
        _connectionModel = serviceProvider.GetRequiredService<Authentication.Directory.ActiveDirectoryConnectionModel>();
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Annual leave is handled only when a record exists for the user, matched by the HasValue
        // and Value pattern below.
        var annualLeaveResult = await _annualLeaveDatabase.GetByUserIdAsync(userId, cancellationToken);
        if (annualLeaveResult is { HasValue: true, Value: var leave })
        {
            await _annualLeaveDatabase.DeleteOrUnsetDeletedUserAsync(leave.AnnualLeaveId, cancellationToken);
        }
        // Leave requests and per-user leave types are cleared before the user row itself, so the
        // user is processed last, after every record keyed by its id here.
        await _leaveService.DeleteAllLeaveRequestsForUserAsync(userId, cancellationToken);
        await _leaveTypeDatabase.DeleteByUserId(userId, cancellationToken);

        // Delete user
        await _userDatabase.DeleteOrUnsetDeletedUserReferencesAsync(userId, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        // Leave types of already deleted users go first, then the user database clears the
        // remaining references to deleted users.
        await _leaveTypeDatabase.deleteLeaveTypesOfDeletedUsers(cancellationToken);

        await _userDatabase.RemoveAllDeletedUsersReferencesAsync(cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        // Entries refreshed within this window are skipped: 0.05 minutes is 3 seconds when
        // debugging, otherwise one hour.
        var refreshOlderThan = _globalAppSettings.IsDebugging ? TimeSpan.FromMinutes(0.05) : TimeSpan.FromHours(1);
        // Only users without a Sid are passed to the finder; a user with a known AccountName is
        // looked up by that name, otherwise by its server id.
        var usersWithoutSids = users.Where(x => x.Sid == null).ToArray();
        var userSourcesWithoutSids = usersWithoutSids.Select(x =>
                x.AccountName != null ? (IUserSource)new ManicTimeUser(x.AccountName) : new ServerUserSource(x.Id))
            .ToArray();

        var databaseFindings = await _windowsUserFinder.FindManyAsync(userSourcesWithoutSids, cancellationToken);

        // The join keeps only users the finder returned a finding for, then requires a stale or
        // missing UpdatedFromAd and a finding with a value; each match becomes a copy carrying the
        // directory values and a fresh UTC stamp.
        var updatedDetails = users.Join(databaseFindings, x => x.Id, x => x.User.UserId, (user, finding) => new { user, finding })
            .Where(x => IsExpiredOrEmpty(x.user.UpdatedFromAd) && x.finding.Result.HasValue)
            .Select(x => (ServerUser)x.user with
            {
                FullName = x.finding.Result!.Value.FullName,
                Email = x.finding.Result!.Value.Email,
                Domain = x.finding.Result!.Value.Domain,
                AccountName = x.finding.Result!.Value.AccountName,
                UpdatedFromAd = _timeProvider.GetUtcNow().UtcDateTime,
                Sid = x.finding.Result!.Value.Sid,
            })
            .ToArray();

        foreach (var user in updatedDetails)
        {
            // ServerUser.Id is nullable, and without an id there is no row to update, so such
            // users are passed over.
            if (user.Id == null)
            {
                continue;
            }

            await _userDatabase.UpdateUserDetailsAsync(user.Id.Value, user.FullName, user.Email, user.Domain, user.AccountName, user.UpdatedFromAd, user.Sid,
                cancellationToken);
        }

        bool IsExpiredOrEmpty(DateTime? x)
        {
            // Example with the one hour window: at 12:00 a user stamped 10:30 is older than 11:00
            // and refreshed, while one stamped 11:30 is left alone; a null stamp always counts as
            // expired.
            return x == null || x.Value < _timeProvider.GetUtcNow().UtcDateTime - refreshOlderThan;
        }
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        // The full user list is read once and then worked on in memory inside a serializable
        // transaction, with every rename written through the user database.
        var users = await _userDatabase.GetAllUsersAsync(false, cancellationToken);

        await _userDatabase.WithTransactionAsync(IsolationLevel.Serializable, async () =>
        {
            // Account names are trimmed and lowercased so that "Bob " and "bob" collide. Users
            // whose AccountName is null share the null key, so two or more of them form a group as
            // well and fall back to Username as the base name.
            users = users.Select(x => x with { AccountName = x.AccountName?.Trim().ToLower() }).ToList();
            var duplicateAccoutnNames = users
                .GroupBy(x => x.AccountName)
                .Where(x => 1 < x.Count())
                .SelectMany(x => x)
                .ToList();

            foreach (var user in duplicateAccoutnNames)
            {
                var name = user.AccountName ?? user.Username
                    ?? throw new InvalidOperationException($"User {user.Id} has both null AccountName and null Username");
                // The suffix starts at 2 and grows until no account name, username or email equals
                // name+separator+number. For example, if "bob-2" is already taken, 3 is used.
                var number = 2;
                // When any user's full name holds a space, every suffix uses '.' as separator,
                // whatever the number.
                var anyFullNameHasSpace = users.Any(x => x.FullName != null && x.FullName.Split(' ').Length > 1);

                while (users.Any(x => x.AccountName == $"{name}{Separator(number)}{number}" || x.Username == $"{name}{Separator(number)}{number}" || x.Email == $"{name}{Separator(number)}{number}"))
                {
                    number++;
                }

                // Without such a full name, numbers 2 to 9 use '-' and larger numbers use '#'; for
                // example "bob-2" through "bob-9" and then "bob#10". The while loop above calls
                // the same function, so the checked candidate and the written name agree.
                char Separator(int number) => anyFullNameHasSpace ? '.' : number is >= 2 and <= 9 ? '-' : '#';
                char separator = Separator(number);
                bool isWindows = user.AccountName != null;
                // For a Windows account the lowercased account name is the base; otherwise the
                // stored Username is used, which for a local user is the same value as name.
                var newName = isWindows || user.Username == null ? name + separator + number : user.Username + separator + number;

                Debug.Assert(!string.IsNullOrWhiteSpace(newName), "Email, if exists, should not contain invalid characters (like '.') for local account");

                // Windows accounts keep their domain and get the new name as account name; other
                // users have both domain and account name written as null.
                await _userDatabase.UpdateUserDetailsAsync(user.Id,
                    user.FullName,
                    user.Email,
                    isWindows ? user.Domain : null,
                    isWindows ? newName : null,
                    user.UpdatedFromAd,
                    user.Sid,
                    cancellationToken);
                // An existing Username is kept; newName becomes the username only when Username
                // was null.
                await _userDatabase.UpdateUserNameAsync(user.Id, user.Username ?? newName, cancellationToken);
                // The number is taken now, so the next member of the group gets the next one.
                users.Add(user with { AccountName = newName });
            }
        });
    }

    public async Task<Shared.Users.ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        // Each source goes through GetOrCreateUserAsync; only the user of each result is returned,
        // and the team list and new-user flag are dropped.
        var results = await userSources.SelectAsync(x => GetOrCreateUserAsync(x, cancellationToken));
        return results.Select(x => x.User).ToArray();
    }

    /// <summary>
    /// Adds user from session user manicTimeUser to the database if the email is not yet stored.
    /// Otherwise returns user with the Email from the database.
    /// </summary>
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // The resolved username is also checked at the end: super administrators never trigger
        // new-user notifications.
        var username = await _serverRoleDatabase.GetUsernameAsync(userSource, cancellationToken);
        // This first lookup is the result for source types not handled by the switch; the switch
        // branches below replace it.
        var user = (ServerUser?)await this.GetAsync(userSource, cancellationToken);
        // Stays empty unless the duplicate-email branch copies another user's teams; the user's
        // own team is added after the switch.
        var teams = new TeamUser[0];
        switch (userSource)
        {
            case AzureAdUserSource azureAdUserSource:
                {
                    // Directory sign-ins always upsert by email and object guid, then reload by
                    // the returned name; the domain, email, full name and null account name are
                    // applied to the returned copy only.
                    var name = await _userDatabase.InsertOrUpdateSetDomainEmailAsync(azureAdUserSource.Email, username, azureAdUserSource.ActiveDirectoryObjectGuid, cancellationToken: cancellationToken);
                    user = await _userDatabase.GetByNameAsync(name, cancellationToken) with
                    {
                        Domain = azureAdUserSource.Domain,
                        Email = azureAdUserSource.Email,
                        AccountName = null,
                        FullName = azureAdUserSource.FullName
                    };
                }
                break;
            case ManicTimeUser manicTimeUser:
                {
                    // One specific username is rewritten to another before any lookup, and a
                    // warning is logged.
                    if (manicTimeUser.Username == "user-0001@server-a")
                    {
                        _logger.LogWarning("user-0001@server-a user overrode to user-0001@server-b");
                        manicTimeUser = manicTimeUser with { Username = "user-0001@server-b" };
                    }

                    // Names without '@' are looked up by exact name with no lock and no insert
                    // here; when nothing is found, user stays null and the creation path below
                    // inserts it.
                    if (!manicTimeUser.Username.Contains('@'))
                    {
                        user = await _userDatabase.GetByNameAsync(manicTimeUser.Username, cancellationToken);
                        break;
                    }

                    // The lock is released when this case block ends, so it covers the
                    // case-insensitive lookup and any insert.
                    using var _ = await _getOrCreateUserLock.LockAsync(manicTimeUser.Username, cancellationToken);

                    user = await _userDatabase.GetByUsernameCaseInsensitiveAsync(manicTimeUser.Username, cancellationToken);

                    if (user == null)
                    {
                        var username2 = await _serverRoleDatabase.ChooseUsernameAsync(manicTimeUser, cancellationToken);

                        var users = await this.GetAllUsersIncludingLockedAsync(cancellationToken);

                        var email = username2.IsEmail() ? username2 : manicTimeUser.Username.IsEmail() ? manicTimeUser.Username : null;

                        // Email matching is case-insensitive and includes locked users, so a
                        // locked account still claims its email.
                        var userByEmail = email != null ? users.Users.FirstOrDefault(x => email.Equals(x.Email, Case.Insensitive)) : null;

                        if (userByEmail == null)
                        {
                            var name = await _userDatabase.InsertOrUpdateSetDomainEmailAsync(email, username2, cancellationToken: cancellationToken);
                            user = await _userDatabase.GetByNameAsync(name, cancellationToken);
                        }
                        else
                        {
                            // An email owned by a Windows account cannot be reused by this
                            // sign-in, so the whole call fails with an exception listing the
                            // conflicting account.
                            if (userByEmail.IsWindowsAccount)
                            {
                                throw new InvalidOperationException("User with this email is already used by a Windows user" + Environment.NewLine
                                    + "Username: " + email + Environment.NewLine
                                    + "Window account name: " + userByEmail.AccountName + Environment.NewLine
                                    + "Domain: " + userByEmail.Domain + Environment.NewLine);
                            }

                            // The email belongs to another non-Windows user: a separate record is
                            // created with the chosen username as both email and name, it inherits
                            // that user's teams, and a notification reports the duplicate login.
                            var name = await _userDatabase.InsertOrUpdateSetDomainEmailAsync(username2, username2, cancellationToken: cancellationToken);
                            user = await _userDatabase.GetByNameAsync(name, cancellationToken);
                            teams = await this.GetUserTeamsAsync(userByEmail.UserId, cancellationToken);

                            this._NotifyIncorrectLogins($"Duplicate Email used for login," + Environment.NewLine +
                                                        $"Email: {email}" + Environment.NewLine +
                                                        $"Username: {email}" + Environment.NewLine +
                                                        $"Fullname: {manicTimeUser.FullName}" + Environment.NewLine);
                        }
                    }
                }

                break;
        }

        bool isNewUser;
        if (user != null)
        {
            isNewUser = false;
            try
            {
                // Refreshing details is best effort: cancellation is rethrown, while any other
                // failure is logged and the unrefreshed user is returned.
                user = await UpdateUserDetailsAsync(user);
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to update user");
            }
        }
        else
        {
            // The user was not found by any path above, so it is inserted here; API sources also
            // pass their restricted web role.
            isNewUser = true;
            string name;
            string? email;
            switch (userSource)
            {
                case ManicTimeAdaptiveApiUserSource manicTimeAdaptiveApiUserSource:
                    name = await _userDatabase.InsertOrUpdateSetDomainEmailAsync(manicTimeAdaptiveApiUserSource.Email, username, restrictedWebRole: manicTimeAdaptiveApiUserSource.RestrictedWebRole, cancellationToken: cancellationToken);
                    break;
                default:
                    var fullEmail = userSource.ReadFullEmail();
                    email = fullEmail.Email;
#pragma warning disable MTBS0005 // Hardcoded loopback address.
                    // An email of "localhost" inserts nothing and loads the user named
                    // "localhost".
                    name = email == "localhost" ? "localhost" : await _userDatabase.InsertOrUpdateSetDomainEmailAsync(email, username, cancellationToken: cancellationToken);
#pragma warning restore MTBS0005 // Hardcoded loopback address.
                    break;
            }
            user = await _userDatabase.GetByNameAsync(name, cancellationToken);
        }

        var mainUser = user;
        // Users with a TeamId get their own team entry added, matched by TeamId so an entry copied
        // from a duplicate-email user is not doubled.
        if (mainUser.TeamId != null)
        {
            teams = teams.AddIfMissingByValue(mainUser.GetRequiredTeamUser(), false, x => x.TeamId);
        }

        // Notifications and the trial-restriction check run only for users created in this call.
        if (isNewUser && !username.IsSuperAdministrator)
        {
            _notificationService.SendUserLoggedIn(user);
            await this.NotifyAboutTrialRestrictionsAsync(cancellationToken);
        }

        return new(mainUser, teams, isNewUser);

        async Task<ServerUser> UpdateUserDetailsAsync(ServerUser user)
        {
            // On multitenant servers stored details are never refreshed from the sign-in source.
            if (_multitenancySettings.IsMultitenantServer)
                return user;

            switch (userSource)
            {
                case LocalUserSource localUserSource:
                    var email = localUserSource.ReadFullEmail().Email;
                    var domain = localUserSource.ReadFullEmail().Domain;

                    if (email != null && !email.Equals(user.Email, Case.Sensitive))
                    {
                        _logger.LogInformation("Updating email of {user} from {oldEmail} to {newEmail}", user.Username, user.Email ?? "null", email);

                        await _userDatabase.UpdateUserDetailsAsync(user.UserId,
                            user.FullName, email, user.Domain, user.AccountName, user.UpdatedFromAd, user.Sid, cancellationToken);

                        // The row is reloaded after the write so the caller gets the stored
                        // values; the username is preferred as lookup key, with the new email as
                        // fallback.
                        return (await _userDatabase.GetByUsernameCaseInsensitiveAsync(user.Username ?? email, cancellationToken))!;
                    }

                    if (domain != user.Domain)
                    {
                        _logger.LogInformation($"Updating domain of {user.Username} from {user.Domain ?? "null"} to {domain}");

                        await _userDatabase.UpdateUserDetailsAsync(user.UserId,
                            user.FullName, user.Email, domain, user.AccountName, user.UpdatedFromAd, user.Sid, cancellationToken);

                        return (await _userDatabase.GetByUsernameCaseInsensitiveAsync(user.Username ?? email, cancellationToken))!;
                    }

                    return user;
                case ManicTimeAdaptiveApiUserSource manicTimeAdaptiveApiUserSource:
                    email = manicTimeAdaptiveApiUserSource.ReadFullEmail().Email;
                    domain = manicTimeAdaptiveApiUserSource.ReadFullEmail().Domain;

                    // For API sources email and domain are written together, and the row is
                    // reloaded by exact name rather than case-insensitively.
                    if (email != null && !email.Equals(user.Email, Case.Sensitive))
                    {
                        _logger.LogInformation($"Updating email of {user.Username} from {user.Email ?? "null"} to {email}");

                        await _userDatabase.UpdateUserDetailsAsync(user.UserId,
                            user.FullName, email, domain, user.AccountName, user.UpdatedFromAd, user.Sid, cancellationToken);
                        return (await _userDatabase.GetByNameAsync(user.Username ?? email, cancellationToken))!;
                    }

                    return user;
                // Other source types return the user unchanged.
                default:
                    return user;
            }
        }
    }
}
