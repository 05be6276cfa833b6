namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// Group ids are kept in the order given. No check for duplicates is made here.
/// </summary>
public class GroupListResource
{
    public string Color { get; set; }
    public string[] GroupIds { get; set; }
}
