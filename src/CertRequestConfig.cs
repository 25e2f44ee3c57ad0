using System.Collections.Generic;

namespace Certify.Models.Config
{
    /// <summary>
    /// The kind of a certificate identifier.
    /// </summary>
    public enum CertIdentifierType
    {
        Dns,
        Ip
    }

    /// <summary>
    /// One identifier a certificate is requested for, e.g. a DNS name or an IP address.
    /// </summary>
    public class CertIdentifierItem
    {
        public CertIdentifierType IdentifierType { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The request settings of a managed certificate.
    /// </summary>
    public class CertRequestConfig
    {
        /// <summary>
        /// The identifiers the certificate is requested for, in the order the caller gave them.
        /// </summary>
        public List<CertIdentifierItem> CertificateIdentifiers { get; set; } = new List<CertIdentifierItem>();

        /// <summary>
        /// The certificate's identifiers; never null, so callers can chain queries on it.
        /// </summary>
        public List<CertIdentifierItem> GetCertificateIdentifiers()
        {
            return CertificateIdentifiers ?? new List<CertIdentifierItem>();
        }
    }
}
