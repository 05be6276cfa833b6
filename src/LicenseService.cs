/*
 * Checks a license key against an installation and reports its expiry and seat count.
 * GetLicenseStatus activates the key with a fixed seed through FileLicenseProvider, decodes the
 * license data with LicenseInfo, and compares its product code with one computed from the
 * installation id. A null result means the key did not parse or does not match the installation.
 */
using System;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseService : ClientSettingsRepository
{
    private readonly FileLicenseProvider licenseProvider;
    private readonly GlobalAppSettings appSettings;
    /// <summary>
    /// Passed to ActivateLicense on every status check, so each call resets the provider's shared
    /// static state.
    /// </summary>
    private readonly string licenseSeed = "This software product is protected by copyright and may not be reproduced without legal ownership.";
    public LicenseService(FileLicenseProvider provider, GlobalAppSettings settings)
    {
        licenseProvider = provider;
        appSettings = settings;
    }

    public LicenseDetails GetLicenseStatus(string installationId, string licenseKey)
    {
        DateOnly licensedUntil = appSettings.GetSnapshot().Get<DateOnly>("licensing/licensed_until_date");
        ProductLicense license = licenseProvider.ActivateLicense(licenseSeed, licenseKey);

        if (license == null)
        {
            return null;
        }

        LicenseInfo info = new LicenseInfo(license.LicenseData);
        // The computed code is left-padded to three characters with (char)ConstantTable.Get(21),
        // matching the three-character code read from the data.
        bool matches = info.ProductCode == LicenseUtilities.ComputeProductCode(installationId).PadLeft(3, (char)ConstantTable.Get(21));

        if (!matches)
        {
            return null;
        }

        // The first flag is true when the license expires before the configured licensed-until
        // date; a hash of the raw key is included too.
        return new LicenseDetails(info.ExpiryDate < licensedUntil, info.ExpiryDate, info.SeatCount, LicenseKeyHashGenerator.GenerateHash(licenseKey));
    }

    private class LicenseInfo
    {
        private readonly string productCode;
        private readonly DateOnly expiryDate;
        private readonly int? seatCount;
        public string ProductCode
        {
            get
            {
                return productCode;
            }
        }

        public DateOnly ExpiryDate
        {
            get
            {
                return expiryDate;
            }
        }

        public int? SeatCount
        {
            get
            {
                return seatCount;
            }
        }

        /// <summary>
        /// Characters 0-2 are the product code and 3-5 an encoded day offset from January 1 of year
        /// ConstantTable.Get(22). A seat count is read, from offset ConstantTable.Get(24) for
        /// ConstantTable.Get(19) characters, only when the data has exactly ConstantTable.Get(23)
        /// characters; data shorter than six characters makes Substring throw.
        /// </summary>
        public LicenseInfo(string data)
        {
            productCode = data.Substring(0, 3);
            expiryDate = new DateOnly(ConstantTable.Get(22), 1, 1).AddDays(DecodeDays(data.Substring(3, 3)));

            if (data.Length != ConstantTable.Get(23))
            {
                seatCount = null;
            }
            else
            {
                seatCount = DecodeSeats(data.Substring(ConstantTable.Get(24), ConstantTable.Get(19)));
            }
        }

        /// <summary>
        /// Treats the three decoded values as digits in base b = ConstantTable.Get(3), most
        /// significant first: digits 1, 2, 3 give b·b + 2·b + 3.
        /// </summary>
        private static int DecodeDays(string text)
        {
            byte[] digits = HexDecoder.DecodeHex(text);
            return digits[0] * ConstantTable.Get(3) * ConstantTable.Get(3) + digits[1] * ConstantTable.Get(3) + digits[2];
        }

        /// <summary>
        /// Same scheme with four digits: d0·b³ + d1·b² + d2·b + d3.
        /// </summary>
        private static int DecodeSeats(string text)
        {
            byte[] digits = HexDecoder.DecodeHex(text);
            return digits[0] * ConstantTable.Get(3) * ConstantTable.Get(3) * ConstantTable.Get(3) + digits[1] * ConstantTable.Get(3) * ConstantTable.Get(3) + digits[2] * ConstantTable.Get(3) + digits[3];
        }
    }
}
