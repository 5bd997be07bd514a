/*
 * Checks the local custom and status scans against one saved UpdatesMeta.json that holds four
 * updates, and the BIOS-version and detail-file rules that detection applies. xUnit builds a new
 * instance for each test, so the constructor runs before every test. It resets the registry, the
 * device folder and the session through Machine. It then seeds a BIOS version, one PCI device, a
 * copy of a PE file and the meta file. Statuses turns results into a GUID-to-status map so that
 * one assert checks every update. Async scans go through Machine.Scan, which starts the scan and
 * blocks until RunCompleted fires.
 */
using System.Collections.Generic;
using System.Linq;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Detector;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using Xunit;

namespace IXVEVO.SUDFClient.Tests
{
    /// <summary>
    /// Custom and status scans from the saved UpdatesMeta.json, and the detection rules they rest on.
    /// </summary>
    public class CustomScanTests
    {
        /// <summary>
        /// These GUIDs only need to be distinct, because each one ties a seeded update to its
        /// expected status in the asserts.
        /// </summary>
        private const string Bios = "00000000-0000-0000-0000-000000000001";
        private const string Driver = "00000000-0000-0000-0000-000000000002";
        private const string Absent = "00000000-0000-0000-0000-000000000003";
        private const string App = "00000000-0000-0000-0000-000000000004";

        public CustomScanTests()
        {
            Machine.Reset();
            // F.10 is lower than the F.20 that the Bios update offers, which is why Bios comes out
            // Available.
            Machine.Set(Machine.Bios, "BIOSVersion", "F.10");
            // This hardware ID is written in lower case, while Driver lists it in upper case.
            // Absent's device is never added, so Absent is NotApplicable.
            Machine.AddDevice("VEN_8086&DEV_1234", @"pci\ven_8086&dev_1234");
            // This copies the assembly that holds ScanManager to Vendor\driver.dll in the working
            // directory, and detection reads its FileVersion against Driver's 1.0.0.0. App's
            // app.exe is never placed, so App stays Available.
            Machine.PlaceFile(@"Vendor\driver.dll", typeof(ScanManager));
            // The meta file is written into the device directory, which Reset has just deleted, so
            // each test reads only this content.
            Machine.SaveMeta("UpdatesMeta.json", new GetUpdatesBySysIdResponse
            {
                Updates = new List<SUDFUpdate>
                {
                    new SUDFUpdate { Guid = Bios, Code = "sp1", Title = "BIOS", Type = "Bios", Version = "F.20" },
                    new SUDFUpdate { Guid = Driver, Code = "sp2", Title = "Driver", Type = "Driver", Version = "1.0.0.0",
                                     Devices = new List<string> { @"PCI\VEN_8086&DEV_1234" },
                                     DetailFiles = new List<string> { @"<PROGRAMFILESDIR>\Vendor\driver.dll" } },
                    new SUDFUpdate { Guid = Absent, Code = "sp3", Title = "Absent", Type = "Driver", Version = "1.0",
                                     Devices = new List<string> { @"PCI\VEN_FFFF&DEV_0000" } },
                    new SUDFUpdate { Guid = App, Code = "sp4", Title = "App", Type = "Application", Version = "2.0",
                                     DetailFiles = new List<string> { @"<PROGRAMFILESDIR>\Vendor\app.exe" } },
                }
            });
        }

        /// <summary>
        /// Cast throws if any result is not a SUDFUpdateResult. ToDictionary throws on a repeated
        /// GUID, so the dictionary asserts also prove that each GUID appears once.
        /// </summary>
        private static Dictionary<string, int> Statuses(IEnumerable<IScanResult> results)
        {
            return results.Cast<SUDFUpdateResult>().ToDictionary(o => o.GUID, o => o.Status);
        }

        [Fact]
        public void ScanSUDFCustom_DetectsEveryUpdate()
        {
            // A CustomScanParams without a GUIDList scans every update in the meta file.
            var results = new ScanManager().ScanSUDFCustom(new CustomScanParams());

            Assert.Equal(new Dictionary<string, int>
            {
                [Bios] = (int)InstallStatus.Available,
                [Driver] = (int)InstallStatus.Installed,
                [Absent] = (int)InstallStatus.NotApplicable,
                [App] = (int)InstallStatus.Available,
            }, Statuses(results));
            // UpdCount is a string and counts the Available updates, here Bios and App, so it is
            // 2.
            Assert.Equal("2", Session.Instance.UpdCount);
        }

        [Fact]
        public void ScanSUDFCustom_ByGUIDList_DetectsOnlyThose()
        {
            // The leading space on Absent is trimmed and "unknown" is dropped. Results follow the
            // list's order, Absent then Driver, not the meta file's order.
            var results = new ScanManager().ScanSUDFCustom(new CustomScanParams { GUIDList = new List<string> { " " + Absent, Driver, "unknown" } });

            Assert.Equal(new[] { Absent, Driver }, results.Select(o => o.GUID));
        }

        [Fact]
        public void ScanSUDFCustomAsync_KeepsOnlyAvailable()
        {
            var steps = new List<string>();
            var manager = new ScanManager();
            // This keeps the first three characters of each progress message, which is the step
            // tag such as "[1]".
            manager.ScanProgressChanged += (s, e) => steps.Add(e.ScanEventDetails.Substring(0, 3));

            var e2 = Machine.Scan(m => m.ScanSUDFCustomAsync(new CustomScanParams()), manager);

            Assert.Null(e2.Error);
            // Only Available updates survive. OrderBy(o == Bios) sorts false before true, so App
            // comes first whatever order the scan returns.
            Assert.Equal(new[] { App, Bios }, e2.ScanResult.Select(o => o.GUID).OrderBy(o => o == Bios));
            Assert.Equal(new[] { "[1]", "[2]", "[3]", "[4]", "[5]" }, steps);
        }

        [Fact]
        public void ScanUpdateStatusAsync_ReportsEveryStatus()
        {
            // The status scan keeps every status, including NotApplicable. The first test maps
            // Absent to NotApplicable and App to Available, so those values are 2 and 0.
            var e = Machine.Scan(m => m.ScanUpdateStatusAsync(new CustomScanParams { GUIDList = new List<string> { Absent, App } }));

            Assert.Null(e.Error);
            Assert.Equal(new Dictionary<string, int> { [Absent] = 2, [App] = 0 }, Statuses(e.ScanResult));
        }

        [Fact]
        public void ScanUpdateStatusAsync_ThrowingProgressHandler_CompletesWithAnError()
        {
            var manager = new ScanManager();
            // The exception thrown in the handler reaches the caller as the completion's Error and
            // does not escape the scan.
            manager.ScanProgressChanged += (s, e) => throw new System.InvalidOperationException("handler failed");

            var e2 = Machine.Scan(m => m.ScanUpdateStatusAsync(new CustomScanParams()), manager);

            Assert.Equal("handler failed", e2.Error.Message);
        }

        [Fact]
        public void MissingMeta_GivesU4AndAnError()
        {
            // This second Reset deletes the meta file that the constructor saved.
            Machine.Reset();

            var e = Machine.Scan(m => m.ScanUpdateStatusAsync(new CustomScanParams()));

            Assert.NotNull(e.Error);
            Assert.Empty(e.ScanResult);
            Assert.Contains("U_4", Session.Instance.Error);
        }

        /// <summary>
        /// Versions compare part by part as numbers. So 1.10 is above 1.9, although a plain string
        /// comparison would say the opposite.
        /// </summary>
        [Theory]
        [InlineData("1.10", "1.9", InstallStatus.Installed)]   // versions compare as numbers
        [InlineData("1.9", "1.10", InstallStatus.Available)]
        [InlineData(null, "1.0", InstallStatus.Available)]     // no BIOS version: U_3
        public void Bios_ComparesTheBiosVersion(string installed, string offered, InstallStatus expected)
        {
            if (installed != null)
            {
                Machine.Set(Machine.Bios, "BIOSVersion", installed);
            }
            else
            {
                // With the BIOS key gone there is no installed version, so the update is Available
                // and the BIOS error code is recorded.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Machine.Bios);
            }

            Assert.Equal(expected, new UpdateDetector().ValidateSUDFUpdate(new SUDFUpdate { Type = "Bios", Version = offered }));
            // The BIOS error code must appear exactly when no installed version exists.
            Assert.Equal(installed == null, Session.Instance.Error.Contains(LocalConstants.ERROR_CODE_BIOS));
        }

        [Fact]
        public void DetailFiles_TakeTheHighestVersionThatExists()
        {
            // This copies the xUnit assertion assembly as newer.dll. Installed against 1.5 relies
            // on missing.dll being skipped and on the highest version among the files that exist
            // being used.
            Machine.PlaceFile(@"Vendor\newer.dll", typeof(Assert));
            var update = new SUDFUpdate
            {
                Type = "Driver",
                Version = "1.5",
                DetailFiles = new List<string> { @"<PROGRAMFILESDIR>\Vendor\missing.dll", @"<PROGRAMFILESDIR>\Vendor\newer.dll", @"<PROGRAMFILESDIR>\Vendor\driver.dll" }
            };

            Assert.Equal(InstallStatus.Installed, new UpdateDetector().ValidateSUDFUpdate(update));
        }
    }
}
