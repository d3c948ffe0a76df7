using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public record DocumentMetadata(string DocumentTypeId, string DocumentId, DateTime UpdatedUtcTime);

public class DocumentQuery
{
    public static readonly DocumentQuery All = new();
}

public static class TimeSheetDocumentType
{
    public const string Id = "TimeSheet";
}

/// <summary>
/// Keeps the metadata of stored documents in the JSON store.
/// </summary>
public class DocumentDatabase(JsonStore store)
{
    private const string Name = "documents";

    public IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string documentTypeId, DocumentQuery query, CancellationToken cancellationToken) =>
        store.Read<DocumentMetadata>(Name).Where(a => a.DocumentTypeId == documentTypeId).ToAsyncEnumerable();

    /// <summary>
    /// Adds the document, or replaces the one with the same type and id.
    /// </summary>
    public Task SaveAsync(DocumentMetadata document, CancellationToken cancellationToken)
    {
        store.Update<DocumentMetadata>(Name, items =>
        {
            items.RemoveAll(a => a.DocumentTypeId == document.DocumentTypeId && a.DocumentId == document.DocumentId);
            items.Add(document);
        });
        return Task.CompletedTask;
    }
}
