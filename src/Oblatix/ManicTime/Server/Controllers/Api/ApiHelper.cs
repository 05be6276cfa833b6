using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Controllers.Api;

public static class ApiHelper
{
    /// <summary>
    /// An API client's request: one that does not ask for HTML.
    /// </summary>
    public static bool IsNonBrowserRequest(HttpRequest request) =>
        !request.Headers[HeaderNames.Accept].ToString().Contains("text/html", StringComparison.OrdinalIgnoreCase);
}
