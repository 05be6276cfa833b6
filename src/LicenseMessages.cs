/// <summary>
/// Holds the message and title format strings used when license file reads or writes fail; the
/// static constructor sets every one of them to an empty string, so formatted messages stay empty
/// until other code assigns them.
/// </summary>
internal static class LicenseMessages
{
    public static string FileReadErrorFormat;
    public static string FileReadErrorTitle;
    public static string InfoMessage;
    public static string WarningMessage;
    public static string DefaultLogTitle;
    public static string FileWriteErrorFormat;
    public static string FileWriteErrorTitle;
    static LicenseMessages()
    {
        FileReadErrorFormat = string.Empty;
        FileWriteErrorFormat = string.Empty;
        FileReadErrorTitle = string.Empty;
        FileWriteErrorTitle = string.Empty;
        WarningMessage = string.Empty;
        DefaultLogTitle = string.Empty;
        InfoMessage = string.Empty;
    }
}
