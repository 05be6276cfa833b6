using Dapper;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Notifications about users in the Notifications table.
/// </summary>
public class NotificationService(Database database, TimeProvider timeProvider)
{
    public void SendUserLoggedIn(ServerUser user)
    {
        using var connection = database.Open();
        // Created is stored in UTC from the injected TimeProvider; this call runs synchronously.
        connection.Execute("INSERT INTO Notifications (UserId, Type, Created) VALUES (@UserId, 'UserLoggedIn', @Created)",
            new { user.UserId, Created = timeProvider.GetUtcNow().UtcDateTime });
    }

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken = default) =>
        database.ExecuteAsync("DELETE FROM Notifications WHERE UserId = @userId", new { userId }, cancellationToken);
}
