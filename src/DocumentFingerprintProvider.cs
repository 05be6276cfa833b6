/*
 * Derives a per-database fingerprint from the day of the earliest document metadata update, signs
 * it with HMAC-SHA256 and caches it after the first call. The result is the Base64 day-number
 * bytes, then "::", then the Base64 HMAC. When no metadata exists the result is null, and that
 * null is cached as well.
 */
using Oblatix.ManicTime.Shared.DocumentDb;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

internal class DocumentFingerprintProvider
{
    private readonly DocumentDatabase _documentDatabase;
    private string _key;

    private string _keyHash;
    /// <summary>
    /// Set once the first computation finishes. After that the stored hash, even a null one, is
    /// returned without querying the database again.
    /// </summary>
    private bool _valid;

    public DocumentFingerprintProvider(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;

        InitializeKey();
    }

    private void InitializeKey()
    {
        // The HMAC key is this field's own name reversed, so it is the same for every instance.
        _key = new string(nameof(_key).Reverse().ToArray());
    }

    public async Task<string> ComputeFingerprintAsync()
    {
        if (_valid)
        {
            return _keyHash;
        }

        var metadata = await _documentDatabase.GetMetadataAsync(new string("GetKeyHash".Reverse().ToArray()), DocumentQuery.All).ToArrayAsync().ConfigureAwait(false);

        // MinBy yields null for an empty metadata array, which leads to the null branch.
        var earliestMetadata = metadata.MinBy(a => a.UpdatedUtcTime);
        if (earliestMetadata == null)
        {
            _keyHash = null;
        }
        else
        {
            var earliestDay = DateOnly.FromDateTime(earliestMetadata.UpdatedUtcTime);
            // DayNumber counts days from 0001-01-01. The int gives 4 bytes in machine byte order,
            // so the first Base64 part is always 8 characters, and the 32-byte HMAC adds 44 more.
            var bytes = BitConverter.GetBytes(earliestDay.DayNumber);

            _keyHash = ComputeHash(bytes);
        }

        _valid = true;

        return _keyHash;
    }

    private string ComputeHash(byte[] bytes)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_key));
        var hash = hmac.ComputeHash(bytes);
        return Convert.ToBase64String(bytes) + "::" + Convert.ToBase64String(hash);
    }
}
