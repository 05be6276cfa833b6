/*
 * Authenticates non-browser requests by a bearer token: it strips the "Bearer " prefix, encrypts
 * the token with TripleDesCrypto and looks the user up in UserCache by that encrypted value.
 * Browser requests get NoResult, so this scheme neither accepts nor rejects them. Unknown tokens
 * and users with a LockSecret fail. Success yields a ticket with name and name-identifier claims
 * under the OAuth scheme name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Shared.Users.Caching;
using ILoggerFactory = Microsoft.Extensions.Logging.ILoggerFactory;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgAuthenticationHandler : AuthenticationHandler<RopcgAuthenticationOptions>
{
    private readonly UserCache _userCache;

    public RopcgAuthenticationHandler(UserCache userCache, IOptionsMonitor<RopcgAuthenticationOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
        _userCache = userCache;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!ApiHelper.IsNonBrowserRequest(Request))
        {
            return AuthenticateResult.NoResult();
        }

        string authorization = Request.Headers[HeaderNames.Authorization];

        // Appended before any check, so every non-browser request carries WWW-Authenticate: Bearer
        // whether it succeeds or fails; RopcgResponseMiddleware matches exactly this value when
        // deciding to write its 401 body.
        Response.Headers.Append(HeaderNames.WWWAuthenticate, "Bearer");

        if (string.IsNullOrEmpty(authorization))
        {
            return AuthenticateResult.Fail("Authorization header is not present.");
        }

        // The prefix match ignores case, so "bearer abc" gives the token "abc"; a header of only
        // "Bearer " trims to empty and fails as an invalid token.
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.Fail("Invalid authorization header.");
        }

        var token = authorization.Substring("Bearer ".Length).Trim();
        if (string.IsNullOrEmpty(token))
        {
            return AuthenticateResult.Fail("Invalid token.");
        }

        var ticket = await CreateTicketAsync(token);
        if (ticket == null)
        {
            return AuthenticateResult.Fail("Invalid token.");
        }

        return AuthenticateResult.Success(ticket);
    }

    [CanBeNull]
    protected virtual async Task<AuthenticationTicket> CreateTicketAsync(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        // The cache holds tokens in encrypted form, so the lookup only works if Encrypt returns
        // the same output for the same input each time.
        var encryptedToken = TripleDesCrypto.Encrypt(token);
        var user = _userCache.GetByAccessToken(encryptedToken);
        if (user == null)
        {
            return null;
        }

        // A user with any LockSecret set is rejected even when the token matches; RopcgMiddleware
        // refuses such users the same way when issuing tokens.
        if (user.LockSecret != null)
        {
            return null;
        }

        var claims = new List<Claim>
        {
            new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user.Name),
            new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", user.UserKey)
        };

        var claimsIdentity = new ClaimsIdentity(claims, "Token");

        var ticket = new AuthenticationTicket(
            new ClaimsPrincipal(claimsIdentity),
            new AuthenticationProperties { IsPersistent = false, AllowRefresh = false },
            ServerAuthenticationSchemes.OAuth);

        // No asynchronous work happens here; the ticket is wrapped only to fit the async
        // signature.
        return await Task.FromResult(ticket);
    }
}
