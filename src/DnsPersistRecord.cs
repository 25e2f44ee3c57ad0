using System.Collections.Generic;
using System.Linq;

namespace Certify.Models.Shared.Validation
{
    /// <summary>
    /// The verification-relevant facts read out of a dns-persist-01 challenge, for display in a
    /// "prepare for verification" check.
    /// </summary>
    public class DnsPersistChallengeInfo
    {
        public List<string> IssuerDomainNames { get; set; } = new List<string>();
        public DnsPersistVariant Variant { get; set; }

        /// <summary>
        /// Issuer domain names advertised by the CA's ACME directory in draft -01.
        /// </summary>
        public List<string> DirectoryIssuerDomainNames { get; set; } = new List<string>();

        /// <summary>
        /// From the CA's accountHashPrefix metadata ("sha-256:").
        /// </summary>
        public string AccountHashPrefix { get; set; }

        /// <summary>
        /// The account's URI, for hashed account records.
        /// </summary>
        public string AccountUrl { get; set; }

        /// <summary>
        /// JWK thumbprint of the account key, for hashed account records.
        /// </summary>
        public string AccountThumbprint { get; set; }

        /// <summary>
        /// The challenge facts plus the directory facts from one CA lookup.
        /// </summary>
        public static DnsPersistChallengeInfo FromDirectory(DnsPersistDirectoryInfo directory)
        {
            // IssuerDomainNames stays empty here; only directory facts are filled in. A null
            // directory throws.
            return new DnsPersistChallengeInfo
            {
                Variant = directory.GetVariant(),
                DirectoryIssuerDomainNames = directory.GetKnownIssuerDomainNames(),
                AccountHashPrefix = directory.AccountHashPrefix,
                AccountUrl = directory.AccountUri,
                AccountThumbprint = directory.AccountThumbprint
            };
        }
    }

    /// <summary>
    /// Everything needed to assemble the persistent TXT record for a dns-persist-01 account.
    /// </summary>
    public class DnsPersistRecordOptions
    {
        public DnsPersistVariant Variant { get; set; }

        /// <summary>
        /// The domain being validated. A leading "*." is legal and is normalised away: wildcard coverage is expressed by the wildcard policy, not by the identifier that the record name derives from.
        /// </summary>
        public string Domain { get; set; } = string.Empty;

        /// <summary>
        /// Normalised by Build; when empty, the record shows the issuer placeholder.
        /// </summary>
        public string IssuerDomainName { get; set; }
        public string AccountUrl { get; set; }
        public string AccountThumbprint { get; set; }
        public string AccountHashPrefix { get; set; }
        /// <summary>
        /// Has effect only for the hashed variant, where the hash is bound to "*" instead of the
        /// validation domain.
        /// </summary>
        public bool UseDomainOptOut { get; set; }

        /// <summary>
        /// Whether to widen the policy to cover the host and all its subdomains (";policy=wildcard").
        /// </summary>
        public bool PolicyWildcard { get; set; }

        /// <summary>
        /// Optional UNIX timestamp after which the persistent authorization expires.
        /// </summary>
        public long? PersistUntil { get; set; }
    }

    /// <summary>
    /// An assembled persistent TXT record. ZoneFileEntry is the record in BIND-style form with
    /// long values in multiple strings: "_validation-persist.example.com. IN TXT ("..." "...")".
    /// </summary>
    public class DnsPersistRecord
    {
        /// <summary>
        /// Normalised base domain, with any wildcard prefix removed and in A-label form.
        /// </summary>
        public string Domain { get; set; } = string.Empty;

        /// <summary>
        /// Record name, e.g. "_validation-persist.example.com".
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Full value as one string; ValueStrings holds the same text split for DNS.
        /// </summary>
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// The record value split into character-strings of at most 255 octets each: the canonical wire form (dns-persist-01 section 3).
        /// </summary>
        public List<string> ValueStrings { get; set; } = new List<string>();

        /// <summary>
        /// Computed on every read from Name and ValueStrings, so replacing ValueStrings changes it.
        /// </summary>
        public string ZoneFileEntry => DnsPersistRecordBuilder.FormatZoneFileEntry(Name, ValueStrings);

        public string AccountUri { get; set; } = string.Empty;
        public string IssuerDomainName { get; set; } = string.Empty;
    }
}
