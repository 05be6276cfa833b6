using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Lets only signed-in users through; others get 401.
/// </summary>
public class UiRequestAuthorizationFilter : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next) =>
        context.HttpContext.User.Identity?.IsAuthenticated == true ? await next(context) : Results.Unauthorized();
}
