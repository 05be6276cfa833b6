/*
 * Implements a token endpoint for the password grant: form POSTs to TokenPath with
 * grant_type=password, username and password are checked against the user database and answered
 * with the user's stored token, decrypted. Requests to other paths pass to the next middleware
 * untouched. Each reply from the endpoint is JSON, either 400 with an error code or 200 with the
 * token, and carries WWW-Authenticate: Bearer. The returned token is what
 * RopcgAuthenticationHandler later accepts in the Authorization header.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgMiddleware
{
	private readonly RequestDelegate _next;
	private readonly RopcgOptions _options;
	
	public RopcgMiddleware(RequestDelegate next, IOptions<RopcgOptions> options)
	{
		_next = next;
		_options = options.Value;
	}
	
	public async Task Invoke(HttpContext context, IUserDatabase userDatabase, PasswordHasher passwordHasher)
	{
		// The path comparison is ordinal and exact, so a request differing only in case or a
		// trailing slash falls through to the next middleware.
		if (!context.Request.Path.Equals(_options.TokenPath, StringComparison.Ordinal))
		{
			await _next(context);
			return;
		}

		// The method comparison is ordinal, so only the upper-case "POST" passes.
		if (!context.Request.Method.Equals("POST") || !context.Request.HasFormContentType)
		{
			await WriteResponseAsync(context, 400, new RopcgResponse {Error = RopcgContants.Errors.InvalidRequest}, CancellationToken.None);
			return;
		}
		
		var grantType = context.Request.Form[RopcgContants.Parameters.GrantType];
		// If grant_type is sent twice, the StringValues holds two entries and no longer equals the
		// single string, so the request is rejected.
		if (grantType != RopcgContants.GrantTypes.Password)
		{
			await WriteResponseAsync(context, 400, new RopcgResponse {Error = RopcgContants.Errors.UnsupportedGrantType}, CancellationToken.None);
			return;
		}
		
		// Casting StringValues to string joins repeated fields with commas, and a missing field
		// gives null, which the check below turns into invalid_request.
		var username = (string)context.Request.Form["username"];
		var password = (string) context.Request.Form["password"];
		if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
		{
			await WriteResponseAsync(context, 400, new RopcgResponse {Error = RopcgContants.Errors.InvalidRequest}, CancellationToken.None);
			return;
		}

		// Every failure inside TryAuthenticateAsync maps to the same invalid_grant reply; on
		// success the second element holds the decrypted token, despite its name.
		var (isValid, error) = await TryAuthenticateAsync(username, password, userDatabase, passwordHasher, CancellationToken.None);
		if (!isValid)
		{
			await WriteResponseAsync(context, 400, new RopcgResponse {Error = RopcgContants.Errors.InvalidGrant}, CancellationToken.None);
			return;
		}

		await WriteResponseAsync(context, 200, new RopcgResponse{Token = error}, CancellationToken.None);
	}

	/// <summary>
	/// Returns true with the token only when the lower-cased username finds a ManicTime user with
	/// no LockSecret, a password matching the stored hash and a non-empty stored token; every other
	/// case returns false with null. If the query returns more than one user, SingleOrDefault
	/// throws instead of returning false.
	/// </summary>
	private async Task<Tuple<bool, string?>> TryAuthenticateAsync(string username, string password, IUserDatabase userDatabase, PasswordHasher passwordHasher, CancellationToken cancellationToken)
	{
		const bool success = true;
		const bool error = false;
		
		// The username is lower-cased before lookup, so "ABC" and "abc" find the same user.
		var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", username.ToLower()), cancellationToken);
		var user = users.SingleOrDefault();
		if (user == null)
		{
			return Tuple.Create<bool, string?>(error, default);
		}

		if (user.LockSecret != null)
		{
			return Tuple.Create<bool, string?>(error, default);
		}
		
		if (!passwordHasher.VerifyHashedPassword(user.Password!, password))
		{
			return Tuple.Create<bool, string?>(error, default);
		}

		// A user without a stored token cannot log in here, because there is nothing to hand back.
		if (string.IsNullOrEmpty(user.Token))
		{
			return Tuple.Create<bool, string?>(error, default);
		}

		// The client receives the plain token; the handler encrypts it again to match the cached
		// value.
		var token = TripleDesCrypto.Decrypt(user.Token);
		return Tuple.Create<bool, string?>(success, token);
	}
	
	private async Task WriteResponseAsync(HttpContext context, int statusCode, object response, CancellationToken cancellationToken)
	{
		using var profiler = Profiler.Task("RopcgMiddleware.WriteResponse");

		context.Response.Headers.Append(HeaderNames.WWWAuthenticate, "Bearer");

		context.Response.Headers.Append(HeaderNames.ContentType, MediaTypes.ApplicationJson);
		context.Response.StatusCode = statusCode;

		// Null properties are dropped by the JsonProperty settings on RopcgResponse, so an error
		// reply holds only "error" and a success only "token".
		var jsonSerializerSettings = new JsonSerializerSettings {Formatting = Formatting.Indented};
		await context.Response.WriteAsync(Newtonsoft.Json.JsonConvert.SerializeObject(response, jsonSerializerSettings), cancellationToken);
	}
}


/// <summary>
/// TokenPath is the single path RopcgMiddleware answers.
/// </summary>
public class RopcgOptions
{
	public string? TokenPath { get; set; }
}
