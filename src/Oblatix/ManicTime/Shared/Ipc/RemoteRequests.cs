using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Shared.Ipc;

/// <summary>
/// Answers the remote requests of one name.
/// </summary>
public interface IRemoteRequestHandler
{
    string Name { get; }

    Task<object> HandleAsync(JsonElement data, CancellationToken cancellationToken);
}

public record RemoteRequest(string Name, JsonElement Data);

public static class RemoteRequestsEndpointExtensions
{
    /// <summary>
    /// A POST endpoint that hands each request ({ "name": ..., "data": ... }) to the handler registered for its name.
    /// </summary>
    public static RouteHandlerBuilder MapRemoteRequests(this IEndpointRouteBuilder endpoints, string pattern) =>
        endpoints.MapPost(pattern, async (HttpContext context) =>
        {
            var request = await context.Request.ReadFromJsonAsync<RemoteRequest>(context.RequestAborted);
            var handler = context.RequestServices.GetServices<IRemoteRequestHandler>().FirstOrDefault(h => h.Name == request?.Name);
            return handler == null
                ? Results.BadRequest(new { error = "Unknown request: " + request?.Name })
                : Results.Ok(await handler.HandleAsync(request.Data, context.RequestAborted));
        });
}
