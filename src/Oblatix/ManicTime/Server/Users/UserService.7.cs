/*
 * Clears password-reset secrets older than one day by loading every user, keeping those with both
 * a secret and a reset date, and saving each with its reset removed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
		{
			using var task = Profiler.Task();

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

			// Strictly more than one day: a reset 25 hours old (1.04 days) is cleared, while one
			// exactly 24 hours old is kept. Users with a secret but no date are skipped.
			var usersWithExpiredSecret = users.Where(a => a.PasswordResetSecret != null && a.PasswordResetDate.HasValue && (_timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc) - a.PasswordResetDate.Value).TotalDays > 1);

			foreach (var user in usersWithExpiredSecret)
			{
				// Saves run one at a time, so a failure or cancellation leaves earlier users
				// already cleared.
				await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
