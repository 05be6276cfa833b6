/*
 * Converts between legacy XML text data and key/value pairs. Reading yields each non-empty child
 * of the root element under a camel-cased name, skips IsOvernightActivity, and turns a numeric
 * RelatedActivityId into an int. Writing builds one Pascal-cased child element per value under a
 * root named from a per-schema prefix, and returns null when there is nothing to write or the
 * schema has no prefix.
 */
using System.Dynamic;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string? textData)
    {
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF')
        {
            textData = textData.Substring(1);
        }
        // Null or empty input yields nothing. Because this is an iterator, malformed XML throws
        // only when enumeration starts, not when the method is called.
        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (root == null)
        {
            yield break;
        }
        foreach (var element in root.Elements())
        {
            // Self-closing elements are skipped, so a null value written by GetTextData is not
            // read back.
            if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity")
            {
                continue;
            }
            object value;
            // A RelatedActivityId that does not parse as an int is kept as its string text.
            if (element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var relatedActivityId))
            {
                value = relatedActivityId;
            }
            else
            {
                value = element.Value;
            }
            yield return new KeyValuePair<string, object>(element.Name.LocalName.ToCamelCase(), value);
        }
    }

    public static string? GetTextDataFromActivity(string schemaName, string entityTypeName, int? relactedActivityId, string? activityNotes, ExpandoObject? other) =>
        GetTextData(schemaName, entityTypeName, relactedActivityId, activityNotes, other);

    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject? other) =>
        GetTextData(schemaName, entityTypeName, null, null, other);

    private static string? GetTextData(string schemaName, string entityTypeName, int? relatedActivityId, string? notes, ExpandoObject? other)
    {
        // With no extra values, null is returned unless a related activity id or notes are
        // present.
        if (other == null || !other.Any())
        {
            if (relatedActivityId == null && notes == null)
            {
                return null;
            }
        }
        // Unknown schemas return null here, so the throw in GetTextDataRootName is not reached
        // from this path.
        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            return null;
        }
        // An ExpandoObject enumerates as string/object pairs, so it serves directly as the value
        // sequence.
        IEnumerable<KeyValuePair<string, object?>> values = other ?? Enumerable.Empty<KeyValuePair<string, object?>>();
        if (relatedActivityId != null)
        {
            values = values.Append(new KeyValuePair<string, object?>("RelatedActivityId", relatedActivityId.Value));
        }
        if (notes != null)
        {
            values = values.Append(new KeyValuePair<string, object?>("Notes", notes));
        }
        // A null value passed as XElement content yields an empty element.
        var elements = values.Select(pair => new XElement(pair.Key.ToPascalCase(), pair.Value)).ToArray();
        if (!elements.Any())
        {
            return null;
        }
        // For example, prefix Tag and entity type Group give the root TagGroupTextData, serialized
        // on one line without indentation.
        return new XElement(GetTextDataRootName(schemaName, entityTypeName), elements).ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
        if (prefix == null)
        {
            throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
        }
        return prefix + entityTypeName + "TextData";
    }

    /// <summary>
    /// Maps schema names to root-name prefixes; only these four schemas can carry text data.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" }
    };
}
