using Certify.Models.Config;

namespace Certify.Models
{
    /// <summary>
    /// A certificate the caller manages, as far as dns-persist-01 guidance reads it.
    /// </summary>
    public class ManagedCertificate
    {
        /// <summary>
        /// What the certificate is requested for.
        /// </summary>
        public CertRequestConfig RequestConfig { get; set; }
    }
}
