/*
 * Supplies the WebCat API key from the resolved license. It returns null when there is no license
 * or the license has expired. For license type None it returns the database fingerprint. Otherwise
 * it returns a Base64 MD5 hash of the license key.
 */
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

internal class DerivedApiKeyProvider(IServiceProvider serviceProvider) : IWebCatApiKeyProvider
{
    private readonly LicenseResolver _licenseResolver = serviceProvider.GetRequiredService<LicenseResolver>();
    private readonly DocumentFingerprintProvider _documentFingerprintProvider = serviceProvider.GetRequiredService<DocumentFingerprintProvider>();
    private readonly HashAlgorithm _hashAlgorithm = MD5.Create();

    public async Task<string> GetApiKeyAsync()
    {
        var license = _licenseResolver.GetLicense();
        if (license == null || license.Status.IsExpired)
        {
            return null;
        }

        if (license.Info.Type == LicenseType.None)
        {
            return await _documentFingerprintProvider.ComputeFingerprintAsync();
        }

        // The 16-byte MD5 digest becomes a 24-character Base64 string, so a given license key
        // always maps to the same API key.
        return Convert.ToBase64String(_hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(license.Info.Key)));
    }
} 
