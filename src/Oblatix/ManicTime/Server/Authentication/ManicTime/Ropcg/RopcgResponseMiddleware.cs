/*
 * Runs after the rest of the pipeline and, when the response is an unstarted 401 whose
 * WWW-Authenticate header is exactly Bearer, writes a V3HomeResource body with a single
 * manictime/token link to the token URI. That header value is the marker appended by
 * RopcgAuthenticationHandler and RopcgMiddleware. The body goes through the MVC Newtonsoft JSON
 * output formatter, with the content type taken from the request's Accept or Content-Type header
 * when one matches.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgResponseMiddleware
{
    private readonly RequestDelegate _next;

    public RopcgResponseMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, IUris uris, IOptions<MvcOptions> options, IHttpResponseStreamWriterFactory writerFactory)
    {
        await _next(context);
        
        // The whole header is compared, so if another scheme also appended a WWW-Authenticate
        // value, the match fails and no body is written.
        if (context.Response.Headers[HeaderNames.WWWAuthenticate] == "Bearer")
        {
            // HasStarted must be false because the status and headers can no longer change once
            // the body has begun.
            if (context.Response is { StatusCode: 401, HasStarted: false })
            {
                var resource = new V3HomeResource
                {
                    Links = new[]
                    {
                        V3Link.Create("manictime/token", uris.Token())
                    }
                }; 

                // First throws if MvcOptions has no NewtonsoftJsonOutputFormatter registered.
                var formatter = options.Value.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();
                var outputWriterContext = new OutputFormatterWriteContext(context.Response.HttpContext, writerFactory.CreateWriter, typeof(V3HomeResource), resource);
                
                // Accept is preferred and Content-Type is the fallback; an empty string matches no
                // media type.
                var accept = context.Request.Headers[HeaderNames.Accept].FirstOrDefault() 
                          ?? context.Request.Headers[HeaderNames.ContentType].FirstOrDefault() 
                          ?? "";
                var mediaTypes = accept.Split(',', StringSplitOptions.None).Select(a => a.Trim());
                // Matching is exact text, so "application/json;q=0.9" does not match
                // "application/json"; SingleOrDefault throws if more than one supported type
                // matches.
                var mediaType = formatter.SupportedMediaTypes.SingleOrDefault(a => mediaTypes.Any(smt => smt.Equals(a, StringComparison.OrdinalIgnoreCase)));
                if (mediaType != null)
                {
                    outputWriterContext.ContentType = new StringSegment(mediaType);
                }

                await formatter.WriteAsync(outputWriterContext);
            }
        }
    }
}
