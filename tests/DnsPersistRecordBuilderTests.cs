/*
 * Tests the dns-persist-01 record builder: record names and values for plain and hashed account
 * values, TXT string splitting and zone file quoting, guidance records and texts built from a
 * directory, where guidance identifiers come from, issuer name checks and choice, fingerprint and
 * date conversion, and name normalisation. A local helper recomputes the expected hashed value
 * independently, and a shared fixture supplies a hashed-variant directory with two issuer names
 * and one CAA identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Certify.Models;
using Certify.Models.Config;
using Certify.Models.Shared.Validation;
using Xunit;

namespace Security.Tests
{
    public class DnsPersistRecordBuilderTests
    {
        private const string AccountUrl = "https://acme.example/acct/1";
        private const string Thumbprint = "4OHi4-Tl5ufo6err7O3u7_Dx8vP09fb3-Pn6-_z9_v8";

        /// <summary>
        /// The draft -02 hashed account value: sha-256 over a length octet, the domain name, the
        /// account key thumbprint and the account URL, base64url without padding.
        /// </summary>
        private static string Hashed(string domainName)
        {
            // The first octet is the name's character count, equal to its ASCII byte count for the
            // names used here; the fixed thumbprint and account URL follow the name.
            var preimage = new[] { (byte)domainName.Length }
                .Concat(Encoding.ASCII.GetBytes(domainName + Thumbprint + AccountUrl)).ToArray();
            // Base64url: padding dropped, '+' and '/' mapped to '-' and '_'.
            var hash = Convert.ToBase64String(SHA256.HashData(preimage)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The leading 'sha-256:' is the AccountHashPrefix the tests pass in.
            return "sha-256:sha-256/" + hash;
        }

        /// <summary>
        /// Issuer names come unsorted, one upper-cased with a trailing dot, so tests see both
        /// normalisation and which name is picked.
        /// </summary>
        private static DnsPersistDirectoryInfo HashedDirectory() => new DnsPersistDirectoryInfo
        {
            AccountUri = AccountUrl,
            AccountThumbprint = Thumbprint,
            AccountHashPrefix = "sha-256:",
            IsDirectoryAvailable = true,
            IssuerDomainNames = new List<string> { "z.example", "CA.example." },
            CaaIdentities = new List<string> { "caa.example" }
        };

        [Fact]
        public void BuildsPlainRecord()
        {
            var record = DnsPersistRecordBuilder.Build(new DnsPersistRecordOptions
            {
                Domain = "*.Example.COM",
                IssuerDomainName = "CA.Example.",
                AccountUrl = AccountUrl,
                PolicyWildcard = true,
                PersistUntil = 1700000000
            });

            // The wildcard label is dropped and the name lower-cased; the issuer loses case and
            // trailing dot; parameters follow as accounturi, policy, persistUntil.
            Assert.Equal("_validation-persist.example.com", record.Name);
            Assert.Equal("ca.example; accounturi=" + AccountUrl + "; policy=wildcard; persistUntil=1700000000", record.Value);
            // A value fitting one TXT string is written without parentheses, after the name with a
            // trailing dot.
            Assert.Equal("_validation-persist.example.com. IN TXT \"" + record.Value + "\"", record.ZoneFileEntry);
        }

        [Fact]
        public void BuildsHashedRecordBoundToDomainOrOptOut()
        {
            var options = new DnsPersistRecordOptions
            {
                Variant = DnsPersistVariant.HashedAccountUri,
                Domain = "*.example.com",
                IssuerDomainName = "ca.example",
                AccountUrl = AccountUrl,
                AccountThumbprint = Thumbprint,
                AccountHashPrefix = "sha-256:"
            };
            // For a wildcard the hash covers the base name example.com, not '*.example.com'.
            Assert.Equal(Hashed("example.com"), DnsPersistRecordBuilder.Build(options).AccountUri);

            options.UseDomainOptOut = true;
            // Opting out of the domain binding hashes '*' in place of the domain.
            Assert.Equal(Hashed("*"), DnsPersistRecordBuilder.Build(options).AccountUri);

            Assert.Throws<ArgumentException>(() => DnsPersistRecordBuilder.ComputeHashedAccountUri("sha-256:", AccountUrl, Thumbprint, "."));
        }

        [Fact]
        public void UsesPlaceholdersForUnknownIssuerAndAccount()
        {
            var record = DnsPersistRecordBuilder.Build(new DnsPersistRecordOptions
            {
                Variant = DnsPersistVariant.HashedAccountUri,
                Domain = "example.com",
                AccountUrl = AccountUrl,
                AccountHashPrefix = "sha-256:"
            });

            // With no thumbprint and no issuer, both show as placeholders; the plain URL is not
            // used even though AccountUrl is set.
            Assert.Equal("<issuer-domain-name>; accounturi=<account-uri>", record.Value);
        }

        [Fact]
        public void SplitsValueIntoTxtStringsAndQuotesThem()
        {
            // "é" is two octets: it fills the first string to exactly 255 octets, a second "é" starts the next
            var pieces = DnsPersistRecordBuilder.SplitTxtValue(new string('a', 253) + "éé");
            Assert.Equal(new[] { new string('a', 253) + "é", "é" }, pieces);
            // A null value still yields one empty string.
            Assert.Equal(new[] { "" }, DnsPersistRecordBuilder.SplitTxtValue(null));

            // Two or more strings are wrapped in parentheses, and quotes and backslashes inside a
            // string get a backslash.
            Assert.Equal("n. IN TXT (\"a\" \"\\\"\\\\\")", DnsPersistRecordBuilder.FormatZoneFileEntry("n", new[] { "a", "\"\\" }));
        }

        [Fact]
        public void BuildsGuidanceRecordsPerValidationDomain()
        {
            var directory = HashedDirectory();
            // example.com and *.example.com share one record name, so three identifiers give two
            // records.
            var records = DnsPersistRecordBuilder.BuildGuidanceRecords(new[] { "example.com", "*.example.com", "www.example.com" }, directory, AccountUrl, null, false, null, false);

            Assert.Equal(new[] { "_validation-persist.example.com", "_validation-persist.www.example.com" }, records.Select(r => r.Name));
            // The shared record gets policy=wildcard from its wildcard identifier, and ca.example
            // is used rather than z.example.
            Assert.Equal("ca.example; accounturi=" + Hashed("example.com") + "; policy=wildcard", records[0].Value);
            // Each hash is bound to its own validation domain, so the www record has a different
            // value.
            Assert.Equal("ca.example; accounturi=" + Hashed("www.example.com"), records[1].Value);
            Assert.StartsWith("This CA uses hashed account values", DnsPersistRecordBuilder.GetGuidanceDescription(directory, false));

            // a preferred issuer the CA advertises wins over the chosen one
            Assert.Equal("z.example", DnsPersistRecordBuilder.BuildGuidanceRecords(new[] { "a.com" }, directory, AccountUrl, "z.example", false, null, true)[0].IssuerDomainName);
        }

        [Fact]
        public void BuildsGuidanceWithoutDirectory()
        {
            // Without a directory the issuer stays a placeholder although ca.example is passed,
            // the account is the plain URL, and the call's flags add policy=wildcard to a
            // non-wildcard name.
            var record = DnsPersistRecordBuilder.BuildGuidanceRecords(new[] { "a.com" }, null, AccountUrl, "ca.example", true, null, true).Single();

            Assert.Equal("<issuer-domain-name>; accounturi=" + AccountUrl + "; policy=wildcard", record.Value);
            Assert.StartsWith("The CA's ACME directory could not be read", DnsPersistRecordBuilder.GetGuidanceDescription(null, false));
            Assert.StartsWith("Reading", DnsPersistRecordBuilder.GetGuidanceDescription(null, true));
            // An available directory with no hash prefix is described as using the plain account
            // URL.
            Assert.StartsWith("This CA uses the plain account URL", DnsPersistRecordBuilder.GetGuidanceDescription(new DnsPersistDirectoryInfo { IsDirectoryAvailable = true }, false));
        }

        [Fact]
        public void GuidanceIdentifiersComeFromCertificateThenRuleThenExample()
        {
            var certificate = new ManagedCertificate { RequestConfig = new CertRequestConfig() };
            certificate.RequestConfig.CertificateIdentifiers.Add(new CertIdentifierItem { IdentifierType = CertIdentifierType.Dns, Value = "*.example.com" });
            certificate.RequestConfig.CertificateIdentifiers.Add(new CertIdentifierItem { IdentifierType = CertIdentifierType.Ip, Value = "192.0.2.1" });
            certificate.RequestConfig.CertificateIdentifiers.Add(new CertIdentifierItem { IdentifierType = CertIdentifierType.Dns, Value = "www.example.com" });

            // Certificate identifiers win over the rule string; IP identifiers are left out and
            // DNS ones keep their order.
            Assert.Equal(new[] { "*.example.com", "www.example.com" }, DnsPersistRecordBuilder.GetGuidanceIdentifiers(certificate, "rule.com"));
            // With no certificate the rule string is split on ';' and line breaks, each piece
            // trimmed and empty pieces dropped.
            Assert.Equal(new[] { "a.com", "*.b.com" }, DnsPersistRecordBuilder.GetGuidanceIdentifiers(null, " a.com ;\n*.b.com\r\n"));
            // A certificate with no identifiers and no rule falls back to example.com.
            Assert.Equal(new[] { "example.com" }, DnsPersistRecordBuilder.GetGuidanceIdentifiers(new ManagedCertificate { RequestConfig = new CertRequestConfig() }, null));
        }

        /// <summary>
        /// Names compare regardless of case: CA.example is not reported in the directory row, only
        /// other.example.
        /// </summary>
        [Theory]
        [InlineData(new string[0], null, null, "has no issuer domain names")]
        [InlineData(new[] { "a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k" }, null, null, "lists 11 issuer domain names")]
        [InlineData(new[] { "ca.example" }, new[] { "CA.example", "other.example" }, null, "directory lists (other.example)")]
        [InlineData(new[] { "ca.example", "x.example" }, null, new[] { "ca.example" }, "CAA identities (x.example)")]
        public void RefusesUnusableIssuerDomainNames(string[] challenge, string[] directory, string[] caa, string error)
        {
            Assert.Contains(error, DnsPersistRecordBuilder.ValidateIssuerDomainNames(challenge, directory, caa));
        }

        [Fact]
        public void AcceptsAndChoosesIssuerDomainNames()
        {
            // A null result means accepted; trailing dots and case are ignored and the lists may
            // differ in order.
            Assert.Null(DnsPersistRecordBuilder.ValidateIssuerDomainNames(new[] { "CA.example.", "b.example" }, new[] { "ca.example" }, new[] { "b.example", "ca.example" }));

            var challenge = new[] { "c.example", "b.example", "a.example" };
            // A third-list name also offered in the challenge list wins even over a second-list
            // match; d.example is skipped as it is not offered.
            Assert.Equal("c.example", DnsPersistRecordBuilder.ChooseIssuerDomainName(challenge, new[] { "b.example" }, new[] { "d.example", "C.example." }));
            // b.example is taken although c.example comes first in the challenge list.
            Assert.Equal("b.example", DnsPersistRecordBuilder.ChooseIssuerDomainName(challenge, new[] { "b.example", "c.example" }, null));
            Assert.Equal("a.example", DnsPersistRecordBuilder.ChooseIssuerDomainName(challenge, null, null));
            // With no challenge list the second list still supplies a name.
            Assert.Equal("d.example", DnsPersistRecordBuilder.ChooseIssuerDomainName(null, new[] { "e.example", "d.example" }, null));
        }

        [Fact]
        public void ConvertsFingerprintToThumbprint()
        {
            var fingerprint = "SHA256: E0:E1:E2:E3:E4:E5:E6:E7:E8:E9:EA:EB:EC:ED:EE:EF:F0:F1:F2:F3:F4:F5:F6:F7:F8:F9:FA:FB:FC:FD:FE:FF";
            // An algorithm label and 32 colon-separated hex octets convert to the thumbprint
            // constant used throughout these tests.
            Assert.Equal(Thumbprint, DnsPersistRecordBuilder.GetThumbprintFromFingerprint(fingerprint));
            // Two octets are too few, so no thumbprint is returned.
            Assert.Null(DnsPersistRecordBuilder.GetThumbprintFromFingerprint("SHA256:e0e1"));
        }

        [Fact]
        public void PersistUntilRoundTripsThroughUtcDate()
        {
            // 1700000000 is 2023-11-14 22:13:20 UTC; that day starts at 1699920000
            Assert.Equal(new DateTime(2023, 11, 14), DnsPersistRecordBuilder.GetPersistUntilDate(1700000000));
            // Only the calendar date counts: 09:00 local is ignored and the result is midnight UTC
            // of that date, 1699920000.
            Assert.Equal(1699920000L, DnsPersistRecordBuilder.GetPersistUntil(new DateTime(2023, 11, 14, 9, 0, 0, DateTimeKind.Local)));
            // Null passes through in both directions.
            Assert.Null(DnsPersistRecordBuilder.GetPersistUntilDate(null));
            Assert.Null(DnsPersistRecordBuilder.GetPersistUntil(null));
        }

        [Fact]
        public void NormalisesNamesAndGroupsIdentifiers()
        {
            // Trimming, lower-casing, dropping the trailing dot and IDNA conversion all apply; a u
            // followed by a combining diaeresis still reaches the xn-- form.
            Assert.Equal("xn--bcher-kva.example", DnsPersistRecordBuilder.NormalizeDomainName(" B\u0075\u0308cher.Example. "));
            Assert.Equal("*", DnsPersistRecordBuilder.NormalizeDomainName("*"));
            // Leading asterisks and the dot after them go, and the rest is lower-cased.
            Assert.Equal("a.com", DnsPersistRecordBuilder.GetValidationDomain("**.A.com"));
            Assert.Equal("_validation-persist.a.com", DnsPersistRecordBuilder.GetRecordName("*.a.com"));
            Assert.True(DnsPersistRecordBuilder.IsWildcard(" *.a.com"));
            Assert.False(DnsPersistRecordBuilder.IsWildcard("a.com"));

            // Blank entries are dropped, names differing only in case or trailing dot merge, a
            // wildcard among merged entries sets the flag, and first appearance fixes the order.
            Assert.Equal(new[] { ("a.com", true), ("b.com", false) }, DnsPersistRecordBuilder.GroupByRecord(new[] { "a.com", "b.com", " ", "*.A.com." }));

            Assert.Equal(DnsPersistVariant.PlainAccountUrl, DnsPersistRecordBuilder.DetectVariant(" "));
            // A blank prefix means plain account URLs; 'sha-256:' means hashed ones.
            Assert.Equal(DnsPersistVariant.HashedAccountUri, DnsPersistRecordBuilder.DetectVariant("sha-256:"));
        }

        [Fact]
        public void ChallengeInfoTakesDirectoryFacts()
        {
            var directory = HashedDirectory();
            directory.IssuerDomainNames = null;

            var info = DnsPersistChallengeInfo.FromDirectory(directory);

            Assert.Equal(DnsPersistVariant.HashedAccountUri, info.Variant);
            // With no issuer names, the directory list is taken from the CAA identities.
            Assert.Equal(new[] { "caa.example" }, info.DirectoryIssuerDomainNames);
            Assert.Equal(AccountUrl, info.AccountUrl);
            Assert.Equal(Thumbprint, info.AccountThumbprint);
            // IssuerDomainNames comes back empty, not null.
            Assert.Empty(info.IssuerDomainNames);
        }
    }
}
