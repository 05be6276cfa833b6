namespace Oblatix.ManicTime.Shared.Helpers;

public static class CaseExtensions
{
    /// <summary>
    /// Only the first character changes: "UserId" becomes "userId" and "URL" becomes "uRL". Null
    /// and empty are returned unchanged.
    /// </summary>
    public static string ToCamelCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value.Substring(1);

    public static string ToPascalCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
}
