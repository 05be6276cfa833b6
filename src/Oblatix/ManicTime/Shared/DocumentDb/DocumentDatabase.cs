using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public record DocumentQuery
{
    public static readonly DocumentQuery All = new();
}

public class DocumentMetadata
{
    public long DocumentId { get; set; }

    public string DocumentType { get; set; }

    public DateTime UpdatedUtcTime { get; set; }
}

/// <summary>
/// The stored documents (table Documents).
/// </summary>
public class DocumentDatabase(Database database)
{
    /// <summary>
    /// The whole result is loaded before the first item is yielded. A type with no documents yields
    /// nothing.
    /// </summary>
    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string documentType, DocumentQuery query)
    {
        var metadata = await database.QueryAsync<DocumentMetadata>(
            "SELECT DocumentId, DocumentType, UpdatedUtcTime FROM Documents WHERE DocumentType = @DocumentType", new { DocumentType = documentType }).ConfigureAwait(false);
        foreach (var item in metadata)
        {
            yield return item;
        }
    }
}
