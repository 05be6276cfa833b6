using System.Reactive.Disposables;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.UserSession;

/// <summary>
/// Keeps the current user context for the async flow that created its scope; a disposed scope
/// brings back the context it replaced.
/// </summary>
public class UserContextAccessor : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor
{
    private static readonly AsyncLocal<UserContext> Current = new();

    public ServerUser User => Current.Value?.User;

    public AuthorizationToken Token => Current.Value?.AuthorizationToken ?? AuthorizationToken.NotSet;

    public IDisposable Create(UserContext userContext)
    {
        var previous = Current.Value;
        Current.Value = userContext;
        return Disposable.Create(() => Current.Value = previous);
    }
}
