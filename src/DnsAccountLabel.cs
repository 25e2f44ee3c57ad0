using System;
using System.Security.Cryptography;
using System.Text;

namespace Certify.Models.Shared.Validation
{
    /// <summary>
    /// Implements draft-ietf-acme-dns-account-label <c>accountLabel</c> record names.
    /// </summary>
    public static class DnsAccountLabel
    {
        public const string SpecificationUrl = "https://datatracker.ietf.org/doc/draft-ietf-acme-dns-account-label/";

        private const string ChallengeLabel = "._acme-challenge.";
        private const string Base32Alphabet = "abcdefghijklmnopqrstuvwxyz234567";

        /// <summary>
        /// Derives the per-account label:
        /// '_' plus the first 80 bits of the BASE32 label_identifier of the account URL,
        /// where label_identifier = SHA-256 of the account URL and BASE32 is the
        /// RFC 4648 alphabet without padding, lower-cased. Result: 17 characters.
        /// </summary>
        public static string GetAccountLabel(string accountUrl)
        {
            if (string.IsNullOrWhiteSpace(accountUrl))
            {
                throw new ArgumentException("The ACME account URL is required for a dns-account-01 record name.", nameof(accountUrl));
            }

            byte[] digest;
            using (var sha256 = SHA256.Create())
            {
                // Only the first 10 bytes of the 32-byte digest are read, so the rest of the hash
                // never reaches the label.
                digest = sha256.ComputeHash(Encoding.UTF8.GetBytes(accountUrl));
            }

            // The first 10 bytes (80 bits) encode to exactly 16 BASE32 characters, no padding.
            var sb = new StringBuilder("_", 17);
            // Holds leftover bits between bytes. At most 12 bits are live at once (4 carried plus
            // 8 new), so the int never overflows, even though the left shift keeps stale high bits
            // that the 0x1F mask discards.
            var bits = 0;
            var bitCount = 0;

            for (var i = 0; i < 10; i++)
            {
                bits = (bits << 8) | digest[i];
                bitCount += 8;

                // 80 bits divide evenly into sixteen 5-bit groups, so the loop ends with bitCount
                // at 0 and no trailing partial group needs padding.
                while (bitCount >= 5)
                {
                    bitCount -= 5;
                    // Every 8 bits in gives one or two characters out, e.g. the first byte yields
                    // one character and keeps 3 bits; 10 bytes give 16 characters in total.
                    sb.Append(Base32Alphabet[(bits >> bitCount) & 0x1F]);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The dns-account-01 TXT record name for an identifier, e.g.
        /// GetRecordName(url, "sub.example.com") = "_abcdefghijklmnop._acme-challenge.sub.example.com".
        /// </summary>
        public static string GetRecordName(string accountUrl, string identifier)
        {
            // A null identifier becomes an empty domain, so the result ends in "._acme-challenge."
            // rather than throwing. Only the account URL is checked.
            var domain = (identifier ?? string.Empty).Trim();

            // A wildcard identifier is validated at the same record name as its base domain.
            if (domain.StartsWith("*.", StringComparison.Ordinal))
            {
                // Only a single "*." prefix is removed; "**." or a bare "*" is kept as it stands.
                domain = domain.Substring(2);
            }

            return GetAccountLabel(accountUrl) + ChallengeLabel + domain;
        }

        /// <summary>
        /// True when recordName is an account-scoped dns-account-01 record for the given domain
        /// (as opposed to a legacy _acme-challenge record).
        /// </summary>
        public static bool IsAccountRecordName(string recordName, string domain)
        {
            // This also rejects names whose 17 leading characters are not an underscore plus 16
            // BASE32 characters, before any length arithmetic.
            if (string.IsNullOrEmpty(domain) || GetAccountLabelFromRecordName(recordName) == null)
            {
                return false;
            }

            // The domain is used as given, with no trimming or normalising, but it is matched
            // case-insensitively below.
            var expectedSuffix = ChallengeLabel + domain;

            // Exactly one label must precede the challenge label.
            return recordName.Length == 17 + expectedSuffix.Length &&
                   recordName.EndsWith(expectedSuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The account label of an account-scoped dns-account-01 record name (17 characters:
        /// underscore + 16 BASE32 characters), or null when the name is not account-scoped.
        /// </summary>
        public static string GetAccountLabelFromRecordName(string recordName)
        {
            var name = recordName?.Trim();

            // The name must be longer than label plus challenge label, so a name that ends right
            // after "._acme-challenge." with no domain is rejected.
            if (name == null || name.Length <= 17 + ChallengeLabel.Length ||
                name[0] != '_' ||
                string.Compare(name, 17, ChallengeLabel, 0, ChallengeLabel.Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return null;
            }

            for (var i = 1; i < 17; i++)
            {
                // Upper-case letters are accepted here and lower-cased in the result. Digits 0, 1,
                // 8 and 9 are not in the alphabet and are rejected.
                if (Base32Alphabet.IndexOf(char.ToLowerInvariant(name[i])) < 0)
                {
                    return null;
                }
            }

            // The label is returned from the trimmed name, so surrounding whitespace in the input
            // does not affect the result.
            return name.Substring(0, 17).ToLowerInvariant();
        }
    }
}
