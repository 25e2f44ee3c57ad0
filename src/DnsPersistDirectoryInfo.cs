using System.Collections.Generic;
using System.Linq;

namespace Certify.Models.Shared.Validation
{
    /// <summary>
    /// Facts read from the CA's ACME directory metadata for one
    /// dns-persist-01 account.
    /// </summary>
    public class DnsPersistDirectoryInfo
    {
        /// <summary>
        /// The account's URI, used by draft -00/-01 records (a CA switches to hashed account URIs
        /// when its directory metadata contains accountHashPrefix).
        /// </summary>
        public string AccountUri { get; set; }

        public string CertificateAuthorityId { get; set; }
        public bool IsStagingAccount { get; set; }

        /// <summary>
        /// JWK thumbprint of the account key. Input to the draft -02 hashed account value.
        /// </summary>
        public string AccountThumbprint { get; set; }

        /// <summary>
        /// False when the CA's directory could not be read (offline, network failure).
        /// Records are then produced from the challenge alone.
        /// </summary>
        public bool IsDirectoryAvailable { get; set; }

        /// <summary>
        /// Issuer domain names from the CA's ACME directory metadata. In draft -00/-01
        /// these are the domain names a record's issuer-domain-name can take.
        /// </summary>
        public List<string> IssuerDomainNames { get; set; }

        /// <summary>
        /// From the CA's directory metadata: its accountHashPrefix ("sha-256:"),
        /// which signals that the CA uses draft -02 hashed account values.
        /// </summary>
        public string AccountHashPrefix { get; set; }

        /// <summary>
        /// From the CA's directory metadata (RFC 8555 caaIdentities). Used as the issuer
        /// domain names when the directory lists no issuer domain names of its own.
        /// </summary>
        public List<string> CaaIdentities { get; set; }

        /// <summary>
        /// The account record variant, from the CA's accountHashPrefix.
        /// </summary>
        public DnsPersistVariant GetVariant()
        {
            // Only AccountHashPrefix decides the variant; a missing thumbprint or account URI does
            // not change it.
            return DnsPersistRecordBuilder.DetectVariant(AccountHashPrefix);
        }

        /// <summary>
        /// The issuer domain names a CA accepts, normalised. draft -01 directories advertise
        /// issuer-domain-names; otherwise caaIdentities is the equivalent.
        /// </summary>
        public List<string> GetKnownIssuerDomainNames()
        {
            // CaaIdentities is used only when IssuerDomainNames is null or empty. The two lists
            // are never merged.
            var names = IssuerDomainNames?.Any() == true ? IssuerDomainNames : CaaIdentities;
            // A null fallback list gives an empty list, not null.
            return DnsPersistRecordBuilder.NormalizeDomainNames(names);
        }
    }
}
