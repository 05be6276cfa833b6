using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The folder of static files the server serves: wwwroot beside the program, or in the data folder.
/// </summary>
public static class FileServer
{
    public static string Root { get; private set; }

    public static void Initialize(GlobalAppSettings appSettings)
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        Root = Directory.Exists(beside) ? beside : Path.Combine(appSettings.GetSnapshot().DataDir(), "wwwroot");
    }
}
