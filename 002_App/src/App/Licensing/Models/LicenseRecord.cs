using System;

namespace App.Licensing.Models
{
    /// <summary>
    /// The four fields of an activation licence: hardware ID, issue date, licence type and signature.
    /// </summary>
    public class LicenseRecord
    {
        private readonly string _licenseKey;
        private readonly DateTime _issuedAt;
        private readonly string _productName;
        private readonly byte[] _signature;

        public LicenseRecord(string licenseKey, DateTime issuedAt, string productName, byte[] signature)
        {
            _licenseKey = licenseKey;
            _issuedAt = issuedAt;
            _productName = productName;
            _signature = signature;
        }

        public string GetLicenseKey() => _licenseKey;
        public DateTime GetIssuedAt() => _issuedAt;
        public string GetProductName() => _productName;
        public byte[] GetSignature() => _signature;
    }
}
