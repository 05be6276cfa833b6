namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// Display data of a folder. Nothing is checked when it is set.
/// </summary>
public class FolderResource
{
    public string DisplayName { get; set; }
    public string Color { get; set; }
    public string DisplayKey { get; set; }
}
