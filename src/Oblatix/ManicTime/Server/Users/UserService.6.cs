/*
 * Compares the number of non-archived users with the license's user limit, and locks one stored
 * user by saving it with an encrypted lock secret.
 */
using Oblatix.ManicTime.Server.Features.Licensing;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task<bool> UserIsRestrictedAccessAsync( CancellationToken cancellationToken )
	{
		var license = _licenseReader.GetLicense();

		var customUsers = await _userDatabase.GetAsync( UserDatabaseQuery.All with { IncludeArchived = false },
		                                                cancellationToken ).ConfigureAwait( false );

		var numberOfActiveUsers = customUsers.Length;
		// True while the active count is below the limit: 3 users with a limit of 5 gives true.
		// Without a license the limit is 1, so only an empty user list gives true.
		return numberOfActiveUsers < ( license?.Limitations.MaxUsersCount ?? 1 );
	}

	public async Task<ServerUser?> LockUserAsync( IUserSource user, CancellationToken cancellationToken )
	{
		using var _ = Profiler.Task( "UserService.LockUserAsync" );

		// A user of any other type makes this cast throw.
		var manicTimeUser2 = (ManicTimeUser)user;
		if ( string.IsNullOrEmpty( manicTimeUser2.LockSecret ) )
			throw new ArgumentException( "LockUser arguments are missing." );

		// SingleOrDefault throws if more than one user matches the type and key.
		var u = ( await _userDatabase.GetAsync( UserDatabaseQuery.All.WithUserTypeAndKey( manicTimeUser2.UserType,
		                                                                                  manicTimeUser2.UserKey ),
		                                        cancellationToken ).ConfigureAwait( false ) )
		         .SingleOrDefault();

		if ( u == null )
			return null;

		// The secret is encrypted before it reaches Lock, and the saved result is what the caller
		// receives.
		var lockedUser  = u.Lock( TripleDesCrypto.Encrypt( manicTimeUser2.LockSecret ) );
		return await _userDatabase.SaveAsync( lockedUser, cancellationToken ).ConfigureAwait( false );
	}
}
