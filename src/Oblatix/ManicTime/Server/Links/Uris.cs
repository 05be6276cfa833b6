using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

namespace Oblatix.ManicTime.Server.Links;

public interface IUris
{
    /// <summary>
    /// The URL of the token endpoint.
    /// </summary>
    string Token();
}

public class Uris(IOptions<RopcgOptions> ropcgOptions, IHttpContextAccessor httpContextAccessor) : IUris
{
    public string Token()
    {
        // HttpContext is null outside a request, and then this throws.
        var request = httpContextAccessor.HttpContext!.Request;
        // Scheme, host and path base of the current request, followed by TokenPath.
        return $"{request.Scheme}://{request.Host}{request.PathBase}{ropcgOptions.Value.TokenPath}";
    }
}
