/*
 * Checks the report line written after a status scan and the signature check on executables. The
 * constructor resets the machine and sets two process-wide environment variables. One points the
 * signature check at ca.pem beside the tests, and the other points the report tool at a new
 * temporary file. Dispose clears the report variable and deletes that file. The process-wide
 * variables are one reason tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.ScanParams;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.SUDFClient.Tests
{
    /// <summary>
    /// The scan report through the HPSFReport stand-in, and the signature check through the
    /// wintrust stand-in. The build puts both beside the tests, with the CA file the stand-in trusts
    /// and a certificate of another organisation signed by the same CA.
    /// </summary>
    public class ReportTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// GetTempFileName creates the file empty, so the opted-out test can read it and find
        /// nothing written.
        /// </summary>
        private readonly string _report = Path.GetTempFileName();

        public ReportTests()
        {
            Machine.Reset();
            Environment.SetEnvironmentVariable("WINTRUST_CA_FILE", Path.Combine(Bin, "ca.pem"));
            Environment.SetEnvironmentVariable("HPSFREPORT_FILE", _report);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HPSFREPORT_FILE", null);
            File.Delete(_report);
        }

        [Fact]
        public void StatusScan_OptedIn_WritesOneReportLine()
        {
            // SysId is set both in SharedCommon and in the parameters before the scan.
            SharedCommon.SysId = "8A7E";
            Machine.Scan(m => m.ScanUpdateStatusAsync(new CustomScanParams { SysId = "8A7E", Optin = "true", SessionID = "S-42" }));

            // Assert.Single fails unless the opted-in scan wrote exactly one line.
            string line = Assert.Single(File.ReadAllLines(_report));
            Assert.StartsWith("sudfScan.html?SessionId=S-42&Sudf=", line);
            Assert.Contains("&sysId=8A7E&", line);
            Assert.Contains("&Mode=1&", line);
            // UpdCount may be any number here, because this test seeds no meta file of its own.
            Assert.Matches(@"&UpdCount=\d+&", line);
            Assert.Contains("&useCase=HPXR", line);
        }

        [Fact]
        public void StatusScan_OptedOutWithoutConsent_WritesNothing()
        {
            // Removing the consent policy key means only Optin decides, and "false" must write
            // nothing.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\IXVEVO\Consent", false);
            Machine.Scan(m => m.ScanUpdateStatusAsync(new CustomScanParams { SysId = "8A7E", Optin = "false", SessionID = "S-43" }));

            Assert.Empty(File.ReadAllText(_report));
        }

        [Fact]
        public void VerifyHPSignature_CompanySigned_IsTrue()
        {
            // The report executable sits one folder above the test binaries. TrimEnd('/') is
            // needed because GetParent of "/x/bin/" returns "/x/bin" rather than "/x".
            Assert.True(FileValidator.VerifyHPSignature(Path.Combine(Directory.GetParent(Bin.TrimEnd('/')).FullName, "HPSFReport.exe")));
        }

        [Fact]
        public void VerifyHPSignature_Unsigned_IsFalse()
        {
            // The test assembly itself carries no signature, so the check must return false.
            Assert.False(FileValidator.VerifyHPSignature(typeof(ReportTests).Assembly.Location));
        }

        [Fact]
        public void VerifyHPSignature_TrustedOtherOrganisation_IsFalse()
        {
            string signed = Path.Combine(Path.GetTempPath(), "other-signed.dll");
            // This removes a signed copy left by an earlier run before signing again.
            File.Delete(signed);
            // osslsigncode signs a copy of the test assembly with other.pem, a certificate issued
            // by the trusted CA but to another organisation. The check must reject it even though
            // the chain validates.
            string args = $"sign -certs \"{Path.Combine(Bin, "other.pem")}\" -key \"{Path.Combine(Bin, "other.key")}\" -h sha256 -in \"{typeof(ReportTests).Assembly.Location}\" -out \"{signed}\"";
            using (Process sign = Process.Start(new ProcessStartInfo("osslsigncode", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is drained before WaitForExit so that a full pipe cannot stall
                // osslsigncode.
                sign.StandardOutput.ReadToEnd();
                sign.WaitForExit();
                Assert.Equal(0, sign.ExitCode);
            }

            Assert.False(FileValidator.VerifyHPSignature(signed));
            File.Delete(signed);
        }
    }
}
