using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Certify.Models.Shared.Validation
{
    /// <summary>
    /// A dns-persist-01 persistent authorization record value
    /// (dns-persist-01 section 3): an ordered list of parameters in CAA
    /// issue-value syntax - an issuer domain name followed by tag=value pairs.
    /// </summary>
    public class DnsPersistIssueValue
    {
        public string Raw { get; set; } = string.Empty;

        /// <summary>
        /// The authorized issuer domain name, normalised.
        /// </summary>
        public string IssuerDomainName { get; set; } = string.Empty;

        /// <summary>
        /// Tags and values of the parameters; tags compare case-insensitively.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The problem with the value, or null when it follows the persistent authorization syntax.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// The accounturi parameter value.
        /// </summary>
        public string AccountUri
        {
            // The lookup ignores case, so "AccountURI=" is also found.
            get => Parameters.TryGetValue("accounturi", out var uri) ? uri : null;
        }

        /// <summary>
        /// True when the issuer domain name is to be authorized for names below the record's
        /// own name (policy=wildcard), per dns-persist-01 section 3.1.2.
        /// </summary>
        public bool IsWildcardPolicy
        {
            get => Parameters.TryGetValue("policy", out var policy) && string.Equals(policy, "wildcard", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The persistUntil timestamp, or null when absent or not a UNIX timestamp
        /// (dns-persist-01 section 3.1.4).
        /// </summary>
        public long? PersistUntil
        {
            // NumberStyles.None rejects signs, spaces and separators, so only unsigned digits
            // count as a timestamp.
            get => Parameters.TryGetValue("persistUntil", out var until) && long.TryParse(until, NumberStyles.None, CultureInfo.InvariantCulture, out var timestamp)
                ? timestamp
                : (long?)null;
        }

        /// <summary>
        /// Parses a dns-persist-01 issue value. A problem with the value is
        /// reported via Error rather than thrown, so a check can list every record.
        /// </summary>
        public static DnsPersistIssueValue Parse(string txt)
        {
            var value = new DnsPersistIssueValue { Raw = txt ?? string.Empty };
            // Split always returns at least one element, so segments[0] exists even for empty
            // input.
            var segments = value.Raw.Split(';');

            // The first segment is the issuer even if it contains '='; it is never read as a
            // parameter.
            value.IssuerDomainName = DnsPersistRecordBuilder.NormalizeDomainName(segments[0]);

            foreach (var segment in segments.Skip(1).Select(s => s.Trim()))
            {
                if (segment.Length == 0)
                {
                    continue;
                }

                var equals = segment.IndexOf('=');
                // A value with no tag ("=x") and a segment with no '=' are both reported as
                // malformed.
                if (equals <= 0)
                {
                    // ??= keeps only the first problem found, while parsing still collects later
                    // parameters.
                    value.Error ??= "the parameter '" + segment + "' is not in tag=value form";
                    continue;
                }

                var tag = segment.Substring(0, equals).Trim();
                var parameterValue = segment.Substring(equals + 1).Trim();

                // tag names compare case-insensitively
                if (value.Parameters.ContainsKey(tag))
                {
                    value.Error ??= "the parameter '" + tag + "' appears more than once";
                    // The first value of a duplicated tag is kept and later values are ignored.
                    continue;
                }

                value.Parameters[tag] = parameterValue;
            }

            // These checks run in a fixed order; each applies only when no earlier parse error was
            // recorded.
            if (value.IssuerDomainName.Length == 0)
            {
                value.Error ??= "it has no issuer domain name";
            }
            else if (string.IsNullOrEmpty(value.AccountUri))
            {
                value.Error ??= "it has no accounturi parameter";
            }
            else if (value.Parameters.TryGetValue("persistUntil", out var until) && !value.PersistUntil.HasValue)
            {
                value.Error ??= "persistUntil '" + until + "' is not a UNIX timestamp";
            }

            return value;
        }
    }

    /// <summary>
    /// The result of checking a dns-persist-01 persistent authorization record (draft -01
    /// section 3.1).
    /// </summary>
    public class DnsPersistRecordCheck
    {
        /// <summary>
        /// Record name that was looked up, e.g. "_validation-persist.example.com".
        /// </summary>
        public string RecordName { get; set; } = string.Empty;

        /// <summary>
        /// True when a record authorizes the account for the domain.
        /// </summary>
        public bool IsMatch { get; set; }

        /// <summary>
        /// Problems found with the records at the subdomain.
        /// </summary>
        public List<string> Problems { get; set; } = new List<string>();

        /// <summary>
        /// The authorization record that produced the match, when there is one.
        /// </summary>
        public DnsPersistIssueValue MatchedRecord { get; set; }

        /// <summary>
        /// Non-fatal observations, e.g. duplicate authorization records.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Issuer domain names found in the records published at the subdomain.
        /// </summary>
        public List<string> IssuersInDns { get; set; } = new List<string>();
    }
}
