using Oblatix.ManicTime.Shared.ExceptionHandling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Security;

public enum Operation
{
    ShowAllUsers,
    ReadSettings,
    ReadScreenshotsSettings,
    WriteScreenshotsSettings
}

/// <summary>
/// What the current user may do: every operation for members of the administrator server role,
/// none for others.
/// </summary>
public class AuthorizationToken(bool isAdministrator)
{
    public static readonly AuthorizationToken NotSet = new(false);

    public bool IsAuthorized(Operation operation) => isAdministrator;

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new OperationNotAuthorizedException(operation.ToString());
        }
    }
}

/// <summary>
/// The user a piece of work runs for, with its authorization and settings scopes.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken AuthorizationToken, SettingsScope[] SettingsScopes);

public interface IUserAccessor
{
    /// <summary>
    /// The user of the current context, null outside of one.
    /// </summary>
    ServerUser User { get; }
}

public interface IAuthorizationTokenAccessor
{
    /// <summary>
    /// The token of the current context, NotSet outside of one.
    /// </summary>
    AuthorizationToken Token { get; }
}
