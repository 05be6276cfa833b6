using System.Net.Mail;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// The string comparisons the code names by case.
/// </summary>
public static class Case
{
    public const StringComparison Sensitive = StringComparison.Ordinal;
    public const StringComparison Insensitive = StringComparison.OrdinalIgnoreCase;
}

public static class StringExtensions
{
    public static bool IsEmail(this string value) =>
        !string.IsNullOrWhiteSpace(value) && MailAddress.TryCreate(value, out var address) && address.Address == value;
}

public static class ArrayExtensions
{
    /// <summary>
    /// Adds the item unless an item with the same key is there; first puts it at the start.
    /// </summary>
    public static T[] AddIfMissingByValue<T, TKey>(this T[] items, T item, bool first, Func<T, TKey> getKey)
    {
        var key = getKey(item);
        if (items.Any(x => EqualityComparer<TKey>.Default.Equals(getKey(x), key)))
        {
            return items;
        }

        return first ? items.Prepend(item).ToArray() : items.Append(item).ToArray();
    }
}

public class NotFoundException(string message) : Exception(message);

public class UserNotFoundException() : NotFoundException("User not found.");
