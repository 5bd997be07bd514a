/*
 * Checks the local printer scan and the async printer status scan against one saved
 * PN100UpdatesMeta.json. The file holds four entries, two of which share the title "Scan App". The
 * constructor seeds two uninstall entries and the meta file before every test. AssertDetected
 * holds the shared expectations, so both scan paths must yield the same results.
 */
using System.Collections.Generic;
using System.Linq;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using Xunit;

namespace IXVEVO.SUDFClient.Tests
{
    /// <summary>
    /// Printer scans from the saved &lt;ProductNumber&gt;UpdatesMeta.json.
    /// </summary>
    public class PrinterScanTests
    {
        /// <summary>
        /// FriendlyName is copied into each result, which the s1 assert checks.
        /// </summary>
        private readonly PrinterParams _printer = new PrinterParams { ProductNumber = "PN100", FriendlyName = "Office Printer" };

        public PrinterScanTests()
        {
            Machine.Reset();
            // Printer Driver 3.0 is at or above the offered 2.0, so s1 is "installed". Scan App
            // 4.1 is below the newest offer of 5.0, so s2 is "not installed" with OldVersion 4.1.
            Machine.AddUninstall("Printer Driver", "3.0");
            Machine.AddUninstall("Scan App", "4.1");
            Machine.SaveMeta("PN100UpdatesMeta.json", new GetPrinterUpdatesResponse
            {
                PrinterUpdates = new List<PrinterUpdate>
                {
                    new PrinterUpdate { SoftwareId = "s1", Title = "Printer Driver", Version = "2.0", PID = new[] { "a", "b" }, lc = "en", cc = "us" },
                    new PrinterUpdate { SoftwareId = "s2", Title = "Scan App", Version = "5.0" },
                    new PrinterUpdate { SoftwareId = "s3", Title = "Scan App", Version = "4.0" },
                    new PrinterUpdate { SoftwareId = "s4", Title = "Fax Tool", Version = "1.0" },
                }
            });
        }

        private static void AssertDetected(List<IScanResult> results)
        {
            // The result's GUID carries the PrinterUpdate's SoftwareId.
            var updates = results.Cast<SUDFPrinterUpdate>().ToDictionary(o => o.GUID);
            // s3 is dropped because s2 offers a higher version of the same title. Fax Tool has no
            // uninstall entry but is still listed.
            Assert.Equal(new[] { "s1", "s2", "s4" }, updates.Keys.OrderBy(o => o));   // the newest of each title
            Assert.Equal(("installed", "3.0"), (updates["s1"].Status, updates["s1"].OldVersion));
            Assert.Equal(("not installed", "4.1"), (updates["s2"].Status, updates["s2"].OldVersion));
            // A title with no uninstall entry is "not installed" and has no OldVersion.
            Assert.Equal(("not installed", null), (updates["s4"].Status, updates["s4"].OldVersion));
            // The PID array is joined with commas, so { "a", "b" } becomes "a,b". lc and cc are
            // copied as LC and CC.
            Assert.Equal(("a,b", "en", "us", "Office Printer"), (updates["s1"].PID, updates["s1"].LC, updates["s1"].CC, updates["s1"].FriendlyName));
        }

        [Fact]
        public void ScanPrinterUpdateLocally_DetectsEachTitle()
        {
            AssertDetected(new ScanManager().ScanPrinterUpdateLocally(_printer));
            // UpdCount counts the "not installed" results, s2 and s4, giving 2.
            Assert.Equal("2", Session.Instance.UpdCount);
        }

        [Fact]
        public void ScanPrinterUpdateStatusAsync_DetectsEachTitle()
        {
            var e = Machine.Scan(m => m.ScanPrinterUpdateStatusAsync(_printer));

            Assert.Null(e.Error);
            AssertDetected(e.ScanResult);
        }

        [Fact]
        public void MissingMeta_GivesU4()
        {
            // No meta file exists for PN404, so the scan returns an empty list and records U_4.
            var results = new ScanManager().ScanPrinterUpdateLocally(new PrinterParams { ProductNumber = "PN404" });

            Assert.Empty(results);
            Assert.Contains("U_4", Session.Instance.Error);
        }
    }
}
