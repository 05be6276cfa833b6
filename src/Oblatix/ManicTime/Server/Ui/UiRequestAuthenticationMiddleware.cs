using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Runs the rest of a signed-in user's request in that user's context: the user, the token its
/// server roles give and its settings scopes.
/// </summary>
public class UiRequestAuthenticationMiddleware(RequestDelegate next)
{
    public async Task Invoke(HttpContext context, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, IUserContextScopeFactory userContextScopeFactory)
    {
        var userKey = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        var user = userKey == null
            ? null
            : (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", userKey), context.RequestAborted)).SingleOrDefault();
        if (user == null)
        {
            await next(context);
            return;
        }

        var token = await serverRoleDatabase.GetAuthorizationTokenAsync(user.UserId, context.RequestAborted);
        using (userContextScopeFactory.Create(new UserContext(user, token, SettingsScopes.User(user.UserId))))
        {
            await next(context);
        }
    }
}
