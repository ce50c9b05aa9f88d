/*
 * Reads licence files and decides their status. Read parses an XML licence and runs its checks in
 * a fixed order, stopping at the first failure. The public methods either return that result or
 * turn a status other than Valid into an AmLicenseException. The installed licence is
 * license\AM.lic under the registry install path; ReadCurrent reads it, and ApplyLicense copies a
 * file there only when that file reads as valid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using AutomationMachine.Data.Licensing;
using AutomationMachine.Licensing.AMLicenseReader.Exceptions;
using Microsoft.Win32;

namespace AutomationMachine.Licensing.AMLicenseReader
{
    public class LicenseManager : ILicenseManager
    {
        public LicenseInfo GetCurrentLicense()
        {
            return ReadCurrent(out _);
        }

        public int GetCurrentGracePeriod()
        {
            // No grace period is ever granted: licences read here never have IsGracePeriod set.
            return 0;
        }

        public void CheckLicense()
        {
            var license = ReadCurrent(out var reason);
            if (license.Status != LicenseStatus.Valid)
            {
                throw new AmLicenseException(license.Status, reason);
            }
        }

        public void ApplyLicense(string filePath)
        {
            // The file is checked before anything is written, so a file that fails a check never
            // replaces the installed licence.
            var license = Read(filePath, out var reason);
            if (license.Status != LicenseStatus.Valid)
            {
                throw new AmLicenseException(license.Status, reason);
            }

            var storePath = GetStorePath();
            if (storePath == null)
            {
                throw new InvalidOperationException("The Automation Machine central folder is not configured.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(storePath));
            // Overwrites any installed licence; the original file is copied as is, so the signed
            // content stays byte for byte the same.
            File.Copy(filePath, storePath, true);
        }

        public LicenseInfo ReadLicense(string filePath)
        {
            return Read(filePath, out _);
        }

        private static string GetStorePath()
        {
            var central = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Automation Machine", "InstallPath", string.Empty) as string;
            return string.IsNullOrWhiteSpace(central) ? null : Path.Combine(central, "license", "AM.lic");
        }

        private static LicenseInfo ReadCurrent(out string reason)
        {
            var storePath = GetStorePath();
            if (storePath == null || !File.Exists(storePath))
            {
                reason = "No licence is installed.";
                return new LicenseInfo { Status = LicenseStatus.NoLicense };
            }

            return Read(storePath, out reason);
        }

        private static LicenseInfo Read(string filePath, out string reason)
        {
            var license = new LicenseInfo();
            // A null, empty or missing path gives NoLicense without any further file access.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                reason = "The licence file was not found.";
                license.Status = LicenseStatus.NoLicense;
                return license;
            }

            // PreserveWhitespace keeps the text exactly as it was signed, since a whitespace
            // change alters what an XML signature covers. The null resolver stops external
            // resources from being fetched.
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            try
            {
                // DTDs are prohibited, so a file with a DOCTYPE throws an XmlException and ends as
                // IncompleteLicenseData.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var reader = XmlReader.Create(filePath, settings))
                {
                    document.Load(reader);
                }
            }
            catch (Exception exception) when (exception is XmlException || exception is IOException || exception is UnauthorizedAccessException)
            {
                // Only XML, IO and access errors come here; any other exception goes on to the
                // caller.
                reason = "The licence file cannot be read: " + exception.Message;
                license.Status = LicenseStatus.IncompleteLicenseData;
                return license;
            }

            // The checks run in order: complete data, then expiry, then domain, then signature. A
            // licence failing several reports only the first, so an expired licence for another
            // domain is Expired, not UnlicensedDomain.
            if (!TryParse(document.DocumentElement, license))
            {
                reason = "The licence file is incomplete or contains invalid data.";
                license.Status = LicenseStatus.IncompleteLicenseData;
            }
            else if (license.ExpirationDate < DateTime.UtcNow)
            {
                reason = string.Format(CultureInfo.InvariantCulture, "The licence expired on {0:yyyy-MM-dd}.", license.ExpirationDate);
                license.Status = LicenseStatus.Expired;
            }
            else if (!GetMachineDomains().Any(d => license.LicensedDomains.Contains(d, StringComparer.OrdinalIgnoreCase)))
            {
                // Reached when neither the user's domain nor the machine's network domain matches
                // a licensed domain, comparing without regard to case.
                reason = "The domain of this machine is not licensed.";
                license.Status = LicenseStatus.UnlicensedDomain;
            }
            else
            {
                // Only this branch can set Valid, and the signature check alone decides between
                // Valid and Invalid.
                license.Status = VerifySignature(document, out reason) ? LicenseStatus.Valid : LicenseStatus.Invalid;
            }

            return license;
        }

        private static bool TryParse(XmlElement root, LicenseInfo license)
        {
            var culture = CultureInfo.InvariantCulture;
            // Dates with no zone are read as UTC and results are converted to UTC, so Read can
            // compare them directly with DateTime.UtcNow.
            var styles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
            // Any missing or malformed required element fails the parse before license is changed;
            // Text returns null for a missing element, and every TryParse rejects null.
            // Enum.IsDefined also rejects numeric text such as 99, which Enum.TryParse accepts
            // without a matching member.
            if (root == null || root.Name != "License"
                || !Enum.TryParse(Text(root, "Edition"), true, out Edition edition) || !Enum.IsDefined(edition)
                || !DateTime.TryParse(Text(root, "CreationDate"), culture, styles, out var creationDate)
                || !DateTime.TryParse(Text(root, "ExpirationDate"), culture, styles, out var expirationDate)
                || !int.TryParse(Text(root, "MaxComputers"), NumberStyles.Integer, culture, out var maxComputers)
                || !int.TryParse(Text(root, "MaxUserCount"), NumberStyles.Integer, culture, out var maxUserCount)
                || !bool.TryParse(Text(root, "IsExpressLicense"), out var isExpressLicense))
            {
                return false;
            }

            // Customer and email may still be null here; the final return rejects that, but the
            // fields are already set on license.
            license.Customer = Text(root, "Customer");
            license.CustomerEmail = Text(root, "CustomerEmail");
            license.Edition = edition;
            license.CreationDate = creationDate;
            license.ExpirationDate = expirationDate;
            license.MaxComputers = maxComputers;
            license.MaxUserCount = maxUserCount;
            license.IsExpressLicense = isExpressLicense;
            // Domain entries that are blank after trimming are dropped; if none are left, the
            // parse fails.
            license.LicensedDomains = root.SelectNodes("LicensedDomains/Domain").Cast<XmlNode>()
                .Select(n => n.InnerText.Trim()).Where(d => d.Length > 0).ToArray();
            return !string.IsNullOrEmpty(license.Customer) && !string.IsNullOrEmpty(license.CustomerEmail)
                && license.LicensedDomains.Length > 0;
        }

        private static string Text(XmlElement root, string name)
        {
            return root[name]?.InnerText.Trim();
        }

        private static bool VerifySignature(XmlDocument document, out string reason)
        {
            // Exactly one XML-DSig Signature element is required anywhere in the document; zero or
            // two both count as unsigned.
            var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count != 1)
            {
                reason = "The licence is not signed.";
                return false;
            }

            try
            {
                // LoadXml only parses the element as a signature structure; it checks no signature
                // value.
                new SignedXml(document).LoadXml((XmlElement)signatures[0]);
            }
            catch (CryptographicException)
            {
                reason = "The licence signature is malformed.";
                return false;
            }

            // A signature only counts when checked against the maker's public key, which is not part of this
            // build; the key carried in the file itself is never trusted. So no signature can be verified here.
            reason = "The licence signature cannot be verified.";
            return false;
        }

        private static IEnumerable<string> GetMachineDomains()
        {
            // Both the user's logon domain and the machine's network domain are candidates, and
            // either may be blank.
            var domains = new List<string> { Environment.UserDomainName };
            try
            {
                // If the network properties cannot be read, the error is ignored and only the user
                // domain remains.
                domains.Add(IPGlobalProperties.GetIPGlobalProperties().DomainName);
            }
            catch (NetworkInformationException)
            {
            }

            return domains.Where(d => !string.IsNullOrWhiteSpace(d));
        }
    }
}
