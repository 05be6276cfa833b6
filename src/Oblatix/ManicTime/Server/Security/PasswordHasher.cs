using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Hashes passwords with ASP.NET Core Identity's salted PBKDF2 format.
/// </summary>
public class PasswordHasher
{
    private readonly PasswordHasher<object> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(null, password);

    public bool VerifyHashedPassword(string hashedPassword, string password) =>
        !string.IsNullOrEmpty(hashedPassword) && _hasher.VerifyHashedPassword(null, hashedPassword, password) != PasswordVerificationResult.Failed;
}

/// <summary>
/// Makes random secrets: tokens, cookie secrets, lock secrets.
/// </summary>
public class TokenGenerator
{
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}

/// <summary>
/// Runs the code inside the returned scope in the given user context.
/// </summary>
public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext userContext);
}
