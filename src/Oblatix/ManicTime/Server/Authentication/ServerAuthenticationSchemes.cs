namespace Oblatix.ManicTime.Server.Authentication;

public static class ServerAuthenticationSchemes
{
    /// <summary>
    /// Bearer tokens from the password grant (<see cref="ManicTime.Ropcg.RopcgAuthenticationHandler"/>).
    /// </summary>
    public const string OAuth = "OAuth";
}
