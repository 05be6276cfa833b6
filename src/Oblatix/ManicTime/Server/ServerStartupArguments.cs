namespace Oblatix.ManicTime.Server;

/// <summary>
/// The start arguments: the data folder and the URL to listen on.
/// </summary>
public record ServerStartupArguments(string DataDir, string Url)
{
    public static ServerStartupArguments Parse(string[] args) =>
        new(args.Length > 0 ? args[0] : "Data", args.Length > 1 ? args[1] : "http://localhost:8080");
}
