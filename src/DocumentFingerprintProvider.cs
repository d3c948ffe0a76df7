#nullable enable
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Builds a token from the day of the smallest UpdatedUtcTime among timesheet documents. The result
/// is computed once per instance and then cached, including a null result.
/// </summary>
internal class DocumentFingerprintProvider
{
    private readonly DocumentDatabase _db;
    private readonly string? _timeSheetsSubscriptionPassword;
    
    private string? apiKey;
    private bool stored;

    public DocumentFingerprintProvider(DocumentDatabase db)
    {
        _db = db;
        _timeSheetsSubscriptionPassword = "0jR2mFDn-NeY#8";
    }

    public async Task<string?> GetFingerprintAsync()
    {
        // Once set, the cached value is returned even if it was null because no timesheets
        // existed.
        if (stored)
            return apiKey;

        var metadatas = await _db.GetMetadataAsync(TimeSheetDocumentType.Id, DocumentQuery.All, CancellationToken.None)
            .ToArrayAsync()
            .ConfigureAwait(false);
        var earliestModificationTime = metadatas.MinBy(a => a.UpdatedUtcTime)?.UpdatedUtcTime;
        DateOnly? timeSheetDay = earliestModificationTime.HasValue
            ? DateOnly.FromDateTime(earliestModificationTime.Value)
            : null;
        
        // With no timesheet metadata the key stays null.
        if (timeSheetDay != null)
        {
            apiKey = ComputeToken(BitConverter.GetBytes(timeSheetDay.Value.DayNumber));
        }

        stored = true;
        return apiKey;
    }
    
    /// <summary>
    /// The token is "Base64(data).Base64(HMAC-SHA256(data))". A DayNumber gives 4 bytes, so the
    /// first part is 8 characters and the second is 44.
    /// </summary>
    private string ComputeToken(byte[] data)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_timeSheetsSubscriptionPassword!));
        var hash = hmac.ComputeHash(data);
        return Convert.ToBase64String(data) + "." + Convert.ToBase64String(hash);
    }
}
