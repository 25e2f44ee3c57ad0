/*
 * Tests parsing of a dns-persist-01 TXT value into its issuer domain name, its tag=value
 * parameters and the first error found.
 */
using Certify.Models.Shared.Validation;
using Xunit;

namespace Security.Tests
{
    public class DnsPersistIssueValueTests
    {
        [Fact]
        public void ParsesIssuerAndParameters()
        {
            // The issuer loses case and trailing dot, tag names and the policy value match
            // regardless of case, and the issuer is not counted among the parameters.
            var value = DnsPersistIssueValue.Parse("CA.Example.; AccountURI=https://acme.example/acct/1; policy=Wildcard; persistUntil=1700000000");

            Assert.Null(value.Error);
            Assert.Equal("ca.example", value.IssuerDomainName);
            Assert.Equal("https://acme.example/acct/1", value.AccountUri);
            Assert.True(value.IsWildcardPolicy);
            Assert.Equal(1700000000L, value.PersistUntil);
            Assert.Equal(3, value.Parameters.Count);
        }

        /// <summary>
        /// Only the first problem is reported: the 'bare' row names that parameter, not the later
        /// empty tag, and the ACCOUNTURI row shows repeats are found regardless of case.
        /// </summary>
        [Theory]
        [InlineData("; accounturi=x", "it has no issuer domain name")]
        [InlineData("ca.example; policy=wildcard", "it has no accounturi parameter")]
        [InlineData("ca.example; accounturi=x; persistUntil=-5", "persistUntil '-5' is not a UNIX timestamp")]
        [InlineData("ca.example; accounturi=x; bare; =y", "the parameter 'bare' is not in tag=value form")]
        [InlineData("ca.example; accounturi=x; ACCOUNTURI=y", "the parameter 'ACCOUNTURI' appears more than once")]
        public void ReportsTheFirstProblem(string txt, string error)
        {
            Assert.Equal(error, DnsPersistIssueValue.Parse(txt).Error);
        }

        [Fact]
        public void KeepsFirstValueOfDuplicatedTag()
        {
            // A repeated tag is an error, yet the first value is still kept.
            Assert.Equal("x", DnsPersistIssueValue.Parse("ca.example; accounturi=x; accounturi=y").AccountUri);
        }
    }
}
