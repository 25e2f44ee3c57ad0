/*
 * Tests the dns-account-01 label derived from an account URL and the reading of record names that
 * carry it, against one fixed URL and its precomputed label.
 */
using System;
using Certify.Models.Shared.Validation;
using Xunit;

namespace Security.Tests
{
    public class DnsAccountLabelTests
    {
        private const string AccountUrl = "https://acme.example/acct/1";

        // RFC 4648 BASE32, lower-cased, of the first 10 octets of SHA-256("https://acme.example/acct/1").
        private const string Label = "_gx6dzk56qzbtpci5";

        [Fact]
        public void RecordNameIsLabelOfAccountUrlHashBeforeBaseDomain()
        {
            Assert.Equal(Label, DnsAccountLabel.GetAccountLabel(AccountUrl));
            // A wildcard identifier loses its '*.' before _acme-challenge and the label go in
            // front, and a blank account URL is refused.
            Assert.Equal(Label + "._acme-challenge.example.com", DnsAccountLabel.GetRecordName(AccountUrl, "*.example.com"));
            Assert.Throws<ArgumentException>(() => DnsAccountLabel.GetRecordName(" ", "example.com"));
        }

        [Fact]
        public void RecognisesAccountScopedRecordNames()
        {
            var name = Label + "._acme-challenge.example.com";
            Assert.True(DnsAccountLabel.IsAccountRecordName(name, "EXAMPLE.com"));
            Assert.False(DnsAccountLabel.IsAccountRecordName("_acme-challenge.example.com", "example.com"));
            Assert.False(DnsAccountLabel.IsAccountRecordName(name, "other.com"));
            Assert.False(DnsAccountLabel.IsAccountRecordName(Label + "._acme-challenge.www.example.com", "example.com"));

            // Surrounding spaces are trimmed and the label comes back lower-cased.
            Assert.Equal(Label, DnsAccountLabel.GetAccountLabelFromRecordName(" " + name.ToUpperInvariant() + " "));
            // '1' is not in the BASE32 alphabet
            Assert.Null(DnsAccountLabel.GetAccountLabelFromRecordName("_gx6dzk56qzbtpci1._acme-challenge.example.com"));
            // Nothing follows _acme-challenge here, so no label is returned.
            Assert.Null(DnsAccountLabel.GetAccountLabelFromRecordName(Label + "._acme-challenge."));
        }
    }
}
