/*
 * Builds a managed certificate and a directory description from the command line, then prints the
 * guidance text, one dns-persist-01 zone file entry per record the builder returns, and the
 * dns-account-01 record name of each identifier. A leading --thumbprint pair adds an account key
 * thumbprint and a hash prefix to the directory. Exit code 0 means success, 1 an ArgumentException
 * from the builders, 2 too few arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Certify.Models;
using Certify.Models.Config;
using Certify.Models.Shared.Validation;

namespace Security.Example
{
    /// <summary>
    /// Prints the dns-persist-01 and dns-account-01 records a certificate's identifiers need.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string thumbprint = null;
            // The flag counts only as the first argument; with no value after it the thumbprint
            // stays null, and dropping both slots leaves too few arguments for the check below.
            if (args.Length > 0 && args[0] == "--thumbprint")
            {
                thumbprint = args.ElementAtOrDefault(1);
                args = args.Skip(2).ToArray();
            }

            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Security.Example [--thumbprint <account key thumbprint>] <account-url> <issuer-domain-name> <identifier>...");
                return 2;
            }

            var accountUrl = args[0];
            var certificate = new ManagedCertificate
            {
                RequestConfig = new CertRequestConfig
                {
                    CertificateIdentifiers = args.Skip(2)
                        .Select(a => new CertIdentifierItem { IdentifierType = CertIdentifierType.Dns, Value = a })
                        .ToList()
                }
            };
            var directory = new DnsPersistDirectoryInfo
            {
                AccountUri = accountUrl,
                AccountThumbprint = thumbprint,
                AccountHashPrefix = thumbprint == null ? null : DnsPersistRecordBuilder.HashAlgorithm + ":",
                IsDirectoryAvailable = true,
                IssuerDomainNames = new List<string> { args[1] }
            };

            try
            {
                var identifiers = DnsPersistRecordBuilder.GetGuidanceIdentifiers(certificate, null);
                // Record names are worked out before anything is printed, so an account URL that
                // GetRecordName refuses, such as a blank one, fails before any partial output.
                var accountRecordNames = identifiers.Select(i => DnsAccountLabel.GetRecordName(accountUrl, i)).ToList();

                Console.WriteLine(DnsPersistRecordBuilder.GetGuidanceDescription(directory, false));
                foreach (var record in DnsPersistRecordBuilder.BuildGuidanceRecords(identifiers, directory, accountUrl, null, false, null, false))
                {
                    Console.WriteLine(record.ZoneFileEntry);
                }

                Console.WriteLine("dns-account-01 record names:");
                // Both lists come from the same sequence, so index i pairs each identifier with
                // its own record name.
                for (var i = 0; i < identifiers.Count; i++)
                {
                    Console.WriteLine(identifiers[i] + ": " + accountRecordNames[i]);
                }

                return 0;
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
