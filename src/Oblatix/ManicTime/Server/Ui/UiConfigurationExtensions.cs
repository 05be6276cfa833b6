/*
 * Adds the ASP.NET Core setup for UI requests: a middleware that authenticates them, and the
 * remote-request endpoint at "ui-api/requests" with an authorization filter attached.
 */
using Oblatix.ManicTime.Shared.Ipc;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions {
  public static IApplicationBuilder UseUiRequestsAuthentication(this IApplicationBuilder app) => app.UseMiddleware<UiRequestAuthenticationMiddleware>();

  public static RouteHandlerBuilder MapUiRequests(this IEndpointRouteBuilder endpoints) =>
    endpoints.MapRemoteRequests("ui-api/requests").AddEndpointFilter<UiRequestAuthorizationFilter>();
}
