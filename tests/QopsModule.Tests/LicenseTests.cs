/*
 * Runs the licence cmdlets through a ModuleHost and checks what they write, their messages and the
 * licence files left in .qops/IPManager under the host's home. InstallIssuedFile gives tests an
 * activated state from a local licence file, and the deactivate test builds on it. The last two
 * tests call the licence classes directly. One signs a licence with a fresh RSA key to test
 * signature checking, and the other traces how licence slot numbers are chosen.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using LicenseSpot.Framework;
using QopsModule.Helpers.License;
using Xunit;

namespace QopsModule.Tests
{
    /// <summary>
    /// The licence jobs as a user runs them. The licence server refuses every request, so each job
    /// ends in its refusal or in a local result.
    /// </summary>
    public class LicenseTests
    {
        private const string Key = "TEST-1234-5678-9012-3456-7890-ABCD";

        /// <summary>
        /// Each refusal message starts with this text and ends with the action, such as activate
        /// the licence. or deactivate the licence.
        /// </summary>
        private const string Refused = "The licence server refused to ";

        private static string[] LicenceFiles(ModuleHost host)
        {
            return Directory.GetFiles(Path.Combine(host.Home, ".qops", "IPManager")).Select(Path.GetFileName).ToArray();
        }

        private static string InstallIssuedFile(ModuleHost host)
        {
            var issued = Path.Combine(host.Home, "issued.lic");
            // The issued file is unsigned XML holding only the serial number; activating from its
            // path copies it into IPManager.
            File.WriteAllText(issued, $"<License><SerialNumber>{Key}</SerialNumber></License>");
            host.Run($"QOps-SetLicense -Value {Key}; QOps-Activate -LicensePath '{issued}'");
            return issued;
        }

        [Fact]
        public void SetLicenseStoresTheKeyAndShowDefaultShowsItMasked()
        {
            using var host = new ModuleHost();

            host.Run($"QOps-SetLicense -Value {Key}; QOps-ShowDefault");

            Assert.Equal(Key, File.ReadAllText(Path.Combine(host.Home, "qopsconfig", "license.key")));
            // The key is 34 characters long. The mask keeps the first 4 and the last 4 and
            // replaces the other 26 with asterisks, so the length stays the same.
            Assert.Contains("License key: TEST" + new string('*', 26) + "ABCD", host.Output.ToString());
            Assert.DoesNotContain(Key, host.Output.ToString());
        }

        [Fact]
        public void ActivateOnlineReportsTheRefusalAndWritesFalse()
        {
            using var host = new ModuleHost();

            var result = host.Run($"QOps-SetLicense -Value {Key}; QOps-Activate");

            // The cmdlet writes one bool to the pipeline, and BaseObject unwraps it from its
            // PSObject.
            Assert.False((bool)result.Single().BaseObject);
            Assert.Contains(Refused + "activate the licence.", host.Output.ToString());
            Assert.Empty(LicenceFiles(host));
        }

        [Fact]
        public void ActivateManualWritesTheActivationTokenInBase64()
        {
            using var host = new ModuleHost();

            var token = host.Run($"QOps-SetLicense -Value {Key}; QOps-Activate -Manual").Single().ToString();

            // The manual token must decode as Base64 to exactly 256 bytes, and no licence file is
            // made.
            Assert.Equal(256, Convert.FromBase64String(token).Length);
            Assert.Empty(LicenceFiles(host));
        }

        [Fact]
        public void ActivateLicensePathCopiesTheFileOnceOnly()
        {
            using var host = new ModuleHost();

            var issued = InstallIssuedFile(host);
            var again = host.Run($"QOps-Activate -LicensePath '{issued}' -Additional");

            // The first activation took slot 1, so the file name ends in -1; the second call with
            // -Additional adds no file.
            Assert.Equal(new[] { $"license-{Key}-{Environment.UserName}-1.lic" }, LicenceFiles(host));
            Assert.Equal(File.ReadAllBytes(issued), File.ReadAllBytes(Path.Combine(host.Home, ".qops", "IPManager", LicenceFiles(host)[0])));
            Assert.False((bool)again.Single().BaseObject);
            Assert.Contains("License file has been used already", host.Output.ToString());
        }

        [Fact]
        public void CheckLicenseWritesFalseWithTheRefusal()
        {
            using var host = new ModuleHost();

            var result = host.Run($"QOps-SetLicense -Value {Key}; QOps-CheckLicense");

            Assert.False((bool)result.Single().BaseObject);
            Assert.Contains(Refused + "activate the licence.", host.Output.ToString());
        }

        [Fact]
        public void DeactivateReportsTheRefusalAndRemovesTheLocalFiles()
        {
            using var host = new ModuleHost();
            InstallIssuedFile(host);
            host.Run("QOps-CheckLicense");
            // Two local files exist before deactivation, so removing both of them is visible.
            Assert.Equal(2, LicenceFiles(host).Length);

            host.Run("QOps-Deactivate");

            Assert.Contains(Refused + "deactivate the licence.", host.Output.ToString());
            Assert.Empty(LicenceFiles(host));
        }

        [Fact]
        public void LicensedCmdletStopsAtTheCheckAndLeavesItsFiles()
        {
            using var host = new ModuleHost();
            // The first read of a new config adds its defaults to the file; ShowDefault does it.
            host.Run($"QOps-SetLicense -Value {Key}; QOps-SetFilter 'a*'; QOps-ShowDefault");
            var before = File.ReadAllText(Path.Combine(host.Work, ".qopsconfig"));

            // A licensed cmdlet refuses here because activation fails, and the config file must
            // stay byte for byte as it was.
            host.Run("QOps-ClearFilters");

            Assert.Contains(Refused + "activate the licence.", host.Output.ToString());
            Assert.Contains("Filter: a*", before);
            Assert.Equal(before, File.ReadAllText(Path.Combine(host.Work, ".qopsconfig")));
            Assert.Empty(LicenceFiles(host));
        }

        [Fact]
        public void LicenceFileWhoseSignatureDoesNotVerifyIsInvalid()
        {
            PatchedFramework.Startup();
            using var otherKey = RSA.Create(2048);
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml($"<License><SerialNumber>{Key}</SerialNumber></License>");
            var signedXml = new SignedXml(document) { SigningKey = otherKey };
            // An empty URI refers to the whole document, and the enveloped transform leaves the
            // signature element itself out of the digest.
            var reference = new System.Security.Cryptography.Xml.Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(signedXml.GetXml());
            var file = new LicenseFile();
            file.FromXmlString(document.OuterXml);
            var info = new LicenseValidationInfo { LicenseFile = file };

            var license = PatchedLicenseManager.GetLicense(null, null, info, LicenseHelper.PUBLIC_KEY);

            // The same file validates against the signing key's public half, so the failure below
            // comes only from the key mismatch.
            Assert.True(PatchedLicenseManager.GetLicense(null, null, info, otherKey.ToXmlString(false)).Validate());
            Assert.False(license.Validate());
            Assert.Contains("does not verify", license.InvalidReason);
            Assert.False(license.IsActivated);
        }

        [Fact]
        public void LicenceSlotsAreNumberedFromOneAndTheFirstFreeOneIsNext()
        {
            using var host = new ModuleHost();
            var helper = new LicenseHelper(new QopsConfigurator(new QopsModuleCommands.QopsCheckLicense(), null)) { Key = Key };
            var folder = Path.Combine(host.Home, ".qops", "IPManager");

            // Slot 0 has no number in its file name; other slots add -n, as in -3 below.
            Assert.Equal(Path.Combine(folder, $"license-{Key}-{Environment.UserName}.lic"), helper.LicenseFilePath(0));
            // With no files yet, the first free slot is 1.
            Assert.Equal(1, helper.FindNextLicenseId(true));
            File.WriteAllText(helper.LicenseFilePath(1), "");
            File.WriteAllText(helper.LicenseFilePath(3), "");
            Assert.Equal(Path.Combine(folder, $"license-{Key}-{Environment.UserName}-3.lic"), helper.LicenseFilePath(3));
            // With slots 1 and 3 taken, false gives 1, the slot just below the first gap, and true
            // gives 2, the first free slot.
            Assert.Equal(1, helper.FindNextLicenseId(false));
            Assert.Equal(2, helper.FindNextLicenseId(true));
            File.WriteAllText(helper.LicenseFilePath(2), "");
            // Once 2 is filled, the first free slot skips the taken 3 and is 4.
            Assert.Equal(4, helper.FindNextLicenseId(true));
        }
    }
}
