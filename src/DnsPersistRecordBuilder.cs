using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Certify.Models.Config;

namespace Certify.Models.Shared.Validation
{
    /// <summary>
    /// Builds dns-persist-01 record guidance (IETF draft -01). All output here is offline;
    /// CA calls live in the ACME client implementations.
    /// Callers supply the CA's advertised issuer domain names and accepted account URI
    /// forms, read from the CA's ACME directory metadata.
    /// </summary>
    public static class DnsPersistRecordBuilder
    {
        /// <summary>
        /// The challenge subdomain label (draft -01 section 2.4).
        /// </summary>
        public const string RecordLabel = "_validation-persist";

        public const string SpecificationUrl = "https://datatracker.ietf.org/doc/draft-ietf-acme-dns-persist/";

        /// <summary>
        /// The issuer-domain-name value that covers every identifier; only permitted with
        /// the hashed account variant (draft -02 section 3.1.3).
        /// </summary>
        public const string DomainOptOut = "*";

        /// <summary>
        /// The hashing algorithm of draft -02 hashed account values.
        /// </summary>
        public const string HashAlgorithm = "sha-256";

        /// <summary>
        /// Challenges that list more issuer domain names than this are refused by
        /// ValidateIssuerDomainNames.
        /// </summary>
        public const int MaxIssuerDomainNames = 10;
        /// <summary>
        /// The DNS limit for one TXT character-string, counted in octets, not characters.
        /// </summary>
        public const int MaxTxtStringLength = 255;

        /// <summary>
        /// Stand-in for the issuer-domain-name when the record is built before a concrete issuer
        /// has been chosen (the CA's challenge or metadata supplies it at validation time).
        /// </summary>
        public const string IssuerDomainNamePlaceholder = "<issuer-domain-name>";
        /// <summary>
        /// Reads the variant signalled by a CA's directory metadata: a present, non-empty
        /// accountHashPrefix means the CA uses draft -02 hashed account values.
        /// </summary>
        /// <param name="accountHashPrefix">accountHashPrefix metadata value, or null/empty when absent.</param>
        public static DnsPersistVariant DetectVariant(string accountHashPrefix)
        {
            // Whitespace-only counts as absent, so only real text selects the hashed variant.
            return string.IsNullOrWhiteSpace(accountHashPrefix) == false
                ? DnsPersistVariant.HashedAccountUri
                : DnsPersistVariant.PlainAccountUrl;
        }

        /// <summary>
        /// Normalises a domain name the way dns-persist-01 compares issuer domain names:
        /// case-insensitive, with a trailing root dot removed and Unicode converted to its
        /// IDNA A-label (ACE) form so that internationalised names compare with ASCII-form
        /// names and issuer domain names match across equivalent Unicode representations.
        /// The domain-opt-out value "*" passes through unchanged.
        /// </summary>
        public static string NormalizeDomainName(string name)
        {
            // Only one kind of trailing character is trimmed, so "example.com.." becomes
            // "example.com" too.
            var normalized = (name ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
            // An empty name and the "*" opt-out skip IDN mapping; IdnMapping would reject both.
            if (normalized.Length == 0 || normalized == DomainOptOut)
            {
                return normalized;
            }

            try
            {
                // NFC runs first so that composed and decomposed Unicode forms map to the same
                // A-label.
                return new IdnMapping()
                    .GetAscii(normalized.Normalize(NormalizationForm.FormC))
                    .ToLowerInvariant();
            }
            catch (ArgumentException)
            {
                // label longer than 63 characters and similar: not convertible, compare as-is
                return normalized;
            }
        }

        /// <summary>
        /// Normalises a list of domain names, dropping empties and duplicates.
        /// </summary>
        public static List<string> NormalizeDomainNames(IEnumerable<string> names)
        {
            // Distinct runs after normalisation, so "Example.COM." and "example.com" collapse to
            // one entry, and the first one seen keeps its position.
            return (names ?? Enumerable.Empty<string>())
                .Select(NormalizeDomainName)
                .Where(n => n.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The domain the persistent record validates (draft -01 section 2.4): the base
        /// domain, with a wildcard prefix removed.
        /// </summary>
        public static string GetValidationDomain(string identifier)
        {
            var domain = (identifier ?? string.Empty).Trim();
            // "**." is checked before "*." so both prefixes are removed completely.
            if (domain.StartsWith("**.", StringComparison.Ordinal))
            {
                domain = domain.Substring(3);
            }
            else if (domain.StartsWith("*.", StringComparison.Ordinal))
            {
                domain = domain.Substring(2);
            }

            // The result can be empty for null or blank input; callers such as GroupByRecord drop
            // empty domains.
            return NormalizeDomainName(domain);
        }
        /// <summary>
        /// The persistent record name for an identifier: "_validation-persist.&lt;domain&gt;".
        /// </summary>
        public static string GetRecordName(string identifier)
        {
            return RecordLabel + "." + GetValidationDomain(identifier);
        }
        /// <summary>
        /// True when the identifier is a wildcard name (e.g. "*.example.com").
        /// </summary>
        public static bool IsWildcard(string identifier)
        {
            // Any leading "*" counts, including "**." and a bare "*".
            return (identifier ?? string.Empty).Trim().StartsWith("*", StringComparison.Ordinal);
        }

        /// <summary>
        /// Groups identifiers by the record they need (same base domain, same record name) and
        /// works out whether each record must also cover further-nested names (wildcard
        /// identifiers). One entry per record to create, in order of first appearance:
        /// Domain is the base domain, RequireWildcardPolicy is true when any of its
        /// identifiers was a wildcard name.
        /// </summary>
        public static List<(string Domain, bool RequireWildcardPolicy)> GroupByRecord(IEnumerable<string> identifiers)
        {
            // identifiers must not be null. GroupBy keeps groups in order of first appearance, and
            // "*.a.com" and "a.com" fall into one group whose wildcard flag is set.
            return identifiers
                .Where(i => string.IsNullOrWhiteSpace(i) == false)
                .GroupBy(GetValidationDomain, StringComparer.Ordinal)
                .Where(g => g.Key.Length > 0)
                .Select(g => (Domain: g.Key, RequireWildcardPolicy: g.Any(IsWildcard)))
                .ToList();
        }
        /// <summary>
        /// Converts a fingerprint form (optionally prefixed with "SHA256", hex digest) to the
        /// thumbprint form the hashed account value uses (base64url, no padding).
        /// Returns null when the fingerprint is not in a recognised form.
        /// </summary>
        public static string GetThumbprintFromFingerprint(string fingerprint)
        {
            if (string.IsNullOrWhiteSpace(fingerprint))
            {
                return null;
            }

            var hex = fingerprint.Trim();
            // The prefix is removed before filtering, so separators such as ':' or spaces after it
            // do not matter.
            if (hex.StartsWith("SHA256", StringComparison.OrdinalIgnoreCase))
            {
                hex = hex.Substring(6);
            }

            // Every non-hex character is dropped, so "AB:CD:..." colon-separated forms are
            // accepted. Stray hex letters in surrounding text would be kept.
            hex = new string(hex.Where(Uri.IsHexDigit).ToArray());

            // not a 32 byte digest => cannot be a SHA-256 thumbprint input
            if (hex.Length != 64)
            {
                return null;
            }

            var thumbprintBytes = new byte[32];
            for (var i = 0; i < thumbprintBytes.Length; i++)
            {
                // Each pair of hex characters is one byte, e.g. "ab" gives 171; 64 characters give
                // 32 bytes, encoded as a 43-character base64url string.
                thumbprintBytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return ToBase64Url(thumbprintBytes);
        }

        /// <summary>
        /// Computes the hashed account URI of draft -02 section 3.1.3:
        /// sha-256 over (length octet, issuer domain name, account key thumbprint,
        /// account URI), rendered as "{prefix}sha-256/{base64url-no-pad}".
        ///
        /// The domain name component is length-prefixed with a single octet.
        /// </summary>
        public static string ComputeHashedAccountUri(string accountHashPrefix, string accountUrl, string accountThumbprint, string domainName)
        {
            // ASCII encoding is valid only because NormalizeDomainName produces A-labels. A name
            // that could not be converted still contains non-ASCII characters, which become '?'.
            var issuerBytes = Encoding.ASCII.GetBytes(NormalizeDomainName(domainName));
            // The upper bound keeps the length within one octet; 255 is the largest value the
            // single length byte can hold.
            if (issuerBytes.Length == 0 || issuerBytes.Length > MaxTxtStringLength)
            {
                throw new ArgumentException("A domain name is required for the hashed account URI.", nameof(domainName));
            }

            var preimage = new List<byte> { (byte)issuerBytes.Length };
            preimage.AddRange(issuerBytes);
            // The thumbprint and URL are added without length prefixes and must not be null, or
            // GetBytes throws.
            preimage.AddRange(Encoding.ASCII.GetBytes(accountThumbprint));
            preimage.AddRange(Encoding.ASCII.GetBytes(accountUrl));

            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(preimage.ToArray());
                // With a prefix of "sha-256:" the result reads "sha-256:sha-256/" followed by 43
                // base64url characters.
                return accountHashPrefix + HashAlgorithm + "/" + ToBase64Url(hash);
            }
        }

        /// <summary>
        /// The accounturi parameter value for the chosen variant, or null when a hashed
        /// account URI cannot be computed (account metadata or account key thumbprint unavailable).
        /// </summary>
        public static string GetAccountUri(DnsPersistRecordOptions options)
        {
            // plain account URI records (-00 and -01) publish the account URL directly
            if (options.Variant == DnsPersistVariant.PlainAccountUrl)
            {
                // Plain variant: this can be null, and Build then shows "<account-uri>".
                return options.AccountUrl;
            }

            // draft -02 hashed account values are published instead of the account URL
            if (string.IsNullOrWhiteSpace(options.AccountHashPrefix) || string.IsNullOrWhiteSpace(options.AccountUrl) || string.IsNullOrWhiteSpace(options.AccountThumbprint))
            {
                // A missing input gives null, so Build falls back to a placeholder instead of
                // throwing.
                return null;
            }

            // "*" domain-opt-out: one record covers every identifier; otherwise bind to the validation domain
            var domainName = options.UseDomainOptOut ? DomainOptOut : GetValidationDomain(options.Domain);
            return ComputeHashedAccountUri(options.AccountHashPrefix, options.AccountUrl, options.AccountThumbprint, domainName);
        }

        /// <summary>
        /// Assembles the persistent TXT record value: "{issuer-domain-name}; accounturi=&lt;uri&gt;"
        /// with optional policy/persistUntil parameters, and splits it into TXT character-strings.
        /// When an issuer domain name or account URI cannot be determined yet (e.g. draft -02
        /// directory metadata was unavailable) the placeholder
        /// is used so the record still has the right shape for the user to complete.
        /// </summary>
        public static DnsPersistRecord Build(DnsPersistRecordOptions options)
        {
            // normalise so the shown issuer domain name matches what the CA will compare at validation
            var issuerDomainName = NormalizeDomainName(options.IssuerDomainName);
            // Covers null, blank and "." inputs, which all normalise to empty.
            if (issuerDomainName.Length == 0)
            {
                issuerDomainName = IssuerDomainNamePlaceholder;
            }

            var accountUri = GetAccountUri(options) ?? "<account-uri>";

            // Parameter order stays fixed: accounturi, then policy, then persistUntil.
            var value = issuerDomainName + "; accounturi=" + accountUri;
            if (options.PolicyWildcard)
            {
                value += "; policy=wildcard";
            }

            if (options.PersistUntil.HasValue)
            {
                // Invariant culture keeps the digits free of group separators, matching the
                // NumberStyles.None parse in DnsPersistIssueValue.
                value += "; persistUntil=" + options.PersistUntil.Value.ToString(CultureInfo.InvariantCulture);
            }

            var domain = GetValidationDomain(options.Domain);

            return new DnsPersistRecord
            {
                Domain = domain,
                Name = RecordLabel + "." + domain,
                Value = value,
                ValueStrings = SplitTxtValue(value),
                AccountUri = accountUri,
                IssuerDomainName = issuerDomainName
            };
        }

        /// <summary>
        /// Splits a record value into TXT character-strings of at most maxLength octets.
        /// A string is never split inside a text element, so each piece stays valid Unicode.
        /// </summary>
        public static List<string> SplitTxtValue(string value, int maxLength = MaxTxtStringLength)
        {
            var pieces = new List<string>();
            var current = new StringBuilder();
            var currentOctets = 0;

            foreach (var element in EnumerateTextElements(value ?? string.Empty))
            {
                var elementOctets = Encoding.UTF8.GetByteCount(element);

                // The currentOctets > 0 check means an element that exceeds maxLength on its own
                // still goes into its own piece rather than looping forever; that piece can be
                // over the limit.
                if (currentOctets + elementOctets > maxLength && currentOctets > 0)
                {
                    pieces.Add(current.ToString());
                    current.Clear();
                    currentOctets = 0;
                }

                current.Append(element);
                currentOctets += elementOctets;
            }

            // Empty input still yields one empty string, so a record always has at least one
            // character-string.
            if (currentOctets > 0 || pieces.Count == 0)
            {
                pieces.Add(current.ToString());
            }

            return pieces;
        }

        /// <summary>
        /// Formats a record in BIND-style form with the value as one or more quoted strings.
        /// </summary>
        public static string FormatZoneFileEntry(string name, IList<string> valueStrings)
        {
            // Backslashes are escaped before quotes; in the reverse order, the backslash added for
            // a quote would be doubled.
            var quoted = valueStrings.Select(s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"").ToList();
            // Parentheses are used only for multiple strings, the BIND form for continuing data
            // across strings.
            var data = quoted.Count == 1 ? quoted[0] : "(" + string.Join(" ", quoted) + ")";
            return name + ". IN TXT " + data;
        }

        /// <summary>
        /// Validation errors for the CA's challenge and directory metadata, or null when they
        /// are usable (per draft -00/-01 section 3 and draft -02 section 3.1.2).
        /// </summary>
        public static string ValidateIssuerDomainNames(IList<string> challengeNames, IList<string> directoryNames, IList<string> caaIdentities)
        {
            if (challengeNames == null || !challengeNames.Any(n => string.IsNullOrWhiteSpace(n) == false))
            {
                return "The CA's dns-persist-01 challenge has no issuer domain names, so it cannot be used.";
            }

            // The count is taken before normalising, so blanks and duplicates count toward the
            // limit.
            if (challengeNames.Count > MaxIssuerDomainNames)
            {
                return "The CA's dns-persist-01 challenge lists " + challengeNames.Count + " issuer domain names, more than the " + MaxIssuerDomainNames + " allowed, so it cannot be used.";
            }

            var challenge = NormalizeDomainNames(challengeNames);

            // every issuer domain name the directory lists must also be offered by the challenge
            var directory = NormalizeDomainNames(directoryNames);
            // A directory list longer than the limit is not checked against the challenge at all.
            if (directory.Count > 0 && directory.Count <= MaxIssuerDomainNames)
            {
                var missing = directory.Where(n => challenge.Contains(n) == false).ToList();
                if (missing.Any())
                {
                    return "The CA's dns-persist-01 challenge does not include the issuer domain names its directory lists (" + string.Join(", ", missing) + "), so it cannot be used.";
                }
            }

            var caa = NormalizeDomainNames(caaIdentities);
            if (caa.Count > 0)
            {
                // Every challenge name must appear in the CAA identities when any are given. An
                // empty CAA list skips this check.
                var unauthorised = challenge.Where(n => caa.Contains(n) == false).ToList();
                if (unauthorised.Any())
                {
                    return "The CA's dns-persist-01 challenge includes issuer domain names missing from its CAA identities (" + string.Join(", ", unauthorised) + "), so it cannot be used.";
                }
            }

            return null;
        }

        /// <summary>
        /// Chooses the issuer domain name to record when the user has not picked one: prefer a
        /// usable name already published in DNS, then a name the CA advertises in its challenge
        /// (so the CA will recognise it) that is also advertised by its directory metadata,
        /// then any challenge name, then any directory name.
        /// </summary>
        public static string ChooseIssuerDomainName(IList<string> challengeNames, IList<string> directoryNames, IEnumerable<string> issuersInDns)
        {
            var challenge = NormalizeDomainNames(challengeNames);
            var directory = NormalizeDomainNames(directoryNames);
            // Directory names are considered only when the challenge offers none.
            var usable = challenge.Any() ? challenge : directory;

            // a usable name already published in DNS wins
            var inDns = NormalizeDomainNames(issuersInDns).FirstOrDefault(usable.Contains);
            if (inDns != null)
            {
                return inDns;
            }

            // Ordinal ordering makes the choice stable whatever order the CA lists the names in.
            var both = directory.Where(usable.Contains).OrderBy(n => n, StringComparer.Ordinal).FirstOrDefault();
            if (both != null)
            {
                return both;
            }

            return usable.OrderBy(n => n, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>
        /// The persistent records to create for a set of identifiers, with one record per validation
        /// domain (wildcard names share the record of their base domain).
        /// </summary>
        public static List<DnsPersistRecord> BuildGuidanceRecords(IEnumerable<string> identifiers, DnsPersistDirectoryInfo directory, string accountUrl, string preferredIssuerDomainName, bool policyWildcard, long? persistUntil, bool useDomainOptOut)
        {
            // With no directory, records use the plain account URL and the issuer placeholder.
            var variant = directory?.GetVariant() ?? DnsPersistVariant.PlainAccountUrl;
            var directoryNames = directory?.GetKnownIssuerDomainNames() ?? new List<string>();

            // honour the preferred issuer domain name only when the CA advertises it
            var issuer = preferredIssuerDomainName != null && directoryNames.Contains(preferredIssuerDomainName)
                ? preferredIssuerDomainName
                : ChooseIssuerDomainName(null, directoryNames, null);

            return GroupByRecord(identifiers)
                .Select(g => Build(new DnsPersistRecordOptions
                {
                    Variant = variant,
                    Domain = g.Domain,
                    IssuerDomainName = issuer,
                    AccountUrl = accountUrl,
                    AccountThumbprint = directory?.AccountThumbprint,
                    AccountHashPrefix = directory?.AccountHashPrefix,
                    UseDomainOptOut = useDomainOptOut && variant == DnsPersistVariant.HashedAccountUri,
                    // a record for wildcard identifiers must cover its subdomains
                    PolicyWildcard = policyWildcard || g.RequireWildcardPolicy,
                    PersistUntil = persistUntil
                }))
                .ToList();
        }

        /// <summary>
        /// Explains which record forms the CA accepts and supports.
        /// </summary>
        public static string GetGuidanceDescription(DnsPersistDirectoryInfo directory, bool isLoading)
        {
            if (isLoading)
            {
                return "Reading the CA's ACME directory...";
            }

            if (directory == null || !directory.IsDirectoryAvailable)
            {
                return "The CA's ACME directory could not be read, so these records use the plain account URL and may need the CA's issuer domain name. Create one TXT record for each name below.";
            }

            if (directory.GetVariant() == DnsPersistVariant.HashedAccountUri)
            {
                return "This CA uses hashed account values (draft-02), so the account URL is not published in DNS. Create one TXT record for each name below. Records made before an account key change keep working.";
            }

            return "This CA uses the plain account URL in records (draft-00/01). Create one TXT record for each name below. If the CA later moves to hashed account values (draft-02), these records will need replacing.";
        }

        /// <summary>
        /// The identifiers the record MUST cover: the certificate's actual dns identifiers, so a
        /// wildcard entry (e.g. *.example.com) shows as a wildcard and names beyond the
        /// certificate's names are not invented. Falls back to the domain match rule (then to
        /// example.com) when no certificate is selected.
        /// </summary>
        public static List<string> GetGuidanceIdentifiers(ManagedCertificate managedCertificate, string domainMatchRule)
        {
            // GetCertificateIdentifiers must not return null here, or the chained Where throws.
            var certificateIdentifiers = managedCertificate?.RequestConfig?.GetCertificateIdentifiers()
                .Where(i => i.IdentifierType == CertIdentifierType.Dns && !string.IsNullOrWhiteSpace(i.Value))
                .Select(i => i.Value)
                .ToList();

            if (certificateIdentifiers?.Any() == true)
            {
                return certificateIdentifiers;
            }

            var rules = (domainMatchRule ?? string.Empty)
                .Split(new[] { "\r\n", "\n", ";" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(r => r.Trim())
                .Where(r => r.Length > 0)
                .ToList();

            return rules.Any() ? rules : new List<string> { "example.com" };
        }

        public static DateTime? GetPersistUntilDate(long? persistUntil)
        {
            if (!persistUntil.HasValue)
            {
                return null;
            }

            // Only the UTC date is kept, so the time of day is dropped, e.g. 1700000000 gives the
            // midnight that starts that UTC day.
            return DateTimeOffset.FromUnixTimeSeconds(persistUntil.Value).UtcDateTime.Date;
        }

        public static long? GetPersistUntil(DateTime? date)
        {
            if (!date.HasValue)
            {
                return null;
            }

            // The date is treated as UTC midnight whatever its Kind, so this round-trips with
            // GetPersistUntilDate.
            return new DateTimeOffset(DateTime.SpecifyKind(date.Value.Date, DateTimeKind.Utc)).ToUnixTimeSeconds();
        }

        private static IEnumerable<string> EnumerateTextElements(string value)
        {
            var enumerator = StringInfo.GetTextElementEnumerator(value);
            while (enumerator.MoveNext())
            {
                yield return enumerator.GetTextElement();
            }
        }

        private static string ToBase64Url(byte[] bytes)
        {
            // Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
            // dropped.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
