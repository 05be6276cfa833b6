/*
 * Handles four user operations against the user database: changing an account's email, checking
 * whether the current user may perform an operation, creating a ManicTime account and deactivating
 * an account. The three mutating methods load or build a ServerUser, replace the local value with
 * what Update, Archive, ResetPasswordHard or Deactivate returns, and persist it with SaveAsync.
 * The permission check and account creation both consult IsUserCountBelowLicenseLimitAsync.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken = default)
	{
		using var profilerState = Profiler.Task("UserService.ChangeUserEmailAsync");

		var userDatabaseQuery = UserDatabaseQuery.All.WithUserIds(userId);
		var serverUsers = await _userDatabase.GetAsync(userDatabaseQuery, cancellationToken).ConfigureAwait(false);

		// SingleOrDefault yields null when no user matches, which becomes a NotFoundException, and
		// throws if more than one matches.
		var serverUser = serverUsers.SingleOrDefault();
		if (serverUser == null)
			throw new NotFoundException($"User with id {userId} could not be found.");
		switch (serverUser.UserType)
		{
			// For ManicTime accounts the email replaces the username and user key, and null is
			// passed last. For Windows accounts those fields are kept and the email goes in the
			// last argument.
			case "ManicTime":
				serverUser = serverUser.Update(email, serverUser.Name, email, null);
				break;
			case "Windows":
				serverUser = serverUser.Update(serverUser.Username, serverUser.DisplayName, serverUser.UserKey, email);
				break;
			default:
				// Any other user type is rejected with UserNotFoundException, even though the row
				// was found.
				throw new UserNotFoundException();
		}
		// Only users with a stored password get ResetPasswordHard, with two freshly generated
		// tokens, each encrypted separately.
		if (serverUser.Password != null)
			serverUser = serverUser.ResetPasswordHard(
				serverUser.Password,
				TripleDesCrypto.Encrypt(_tokenGenerator.Generate()),
				TripleDesCrypto.Encrypt(_tokenGenerator.Generate())
			);

		// CancellationToken.None is passed, so the save is not cancelled once the changes have
		// been built.
		await _userDatabase.SaveAsync(serverUser, CancellationToken.None).ConfigureAwait(false);

		_logger.LogInformation($"User updated: {serverUser.UserId},{serverUser.UserKey},{serverUser.Username}");
	}

	public async Task<bool> CanUserPerformOperationsAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
	{
		var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
		var currentUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
		var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
			authenticationType,
			currentUserId,
			currentUserCountBelowLicenseLimit
		));
		// The result is true only when the requested operation is among those computed for the
		// given user.
		return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
	}

	public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken = default)
	{
		using var profilerState = Profiler.Task("UserService.CreateUserAsync");

		// The cast throws if the source is not a ManicTimeUser.
		var user = (ManicTimeUser)manicTimeUser;
		if (string.IsNullOrEmpty(user.LockSecret) || string.IsNullOrEmpty(user.Username) || !user.ValidateEmail())
			throw new ArgumentException("CreateUser arguments are invalid or missing.");

		var encryptedLockSecret = TripleDesCrypto.Encrypt(user.LockSecret);
		var serverUser = ServerUser.CreateNew("ManicTime", user.UserKey, user.Username, user.DisplayName, null, null, null, null, encryptedLockSecret);

		var currentUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
		// At or above the license limit the account is still saved, but archived.
		if (!currentUserCountBelowLicenseLimit)
			serverUser = serverUser.Archive();

		return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
	}

	public async Task<ServerUser?> DisableUserAsync(ServerUser serverUser, CancellationToken cancellationToken = default)
	{
		var userDatabaseQuery = UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey);
		var existingServerUsers = await _userDatabase.GetAsync(userDatabaseQuery, cancellationToken).ConfigureAwait(false);

		var existingServerUser = existingServerUsers.SingleOrDefault();
		// A missing user yields null instead of an exception.
		if (existingServerUser == null) return null;

		var disabledServerUser = existingServerUser.Deactivate();
		return await _userDatabase.SaveAsync(disabledServerUser, cancellationToken).ConfigureAwait(false);
	}
}
