/*
 * Runs online scans against the local update service that Machine.Reset starts, which serves a
 * catalog of three updates. Each test gets a new ScanManager and step list. The constructor
 * subscribes a handler that records each progress step tag. The tests cover the SUDF update scan,
 * a request the service rejects, printer scans, a product line that skips the service, wrong
 * parameters and cancellation.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using Xunit;

namespace IXVEVO.SUDFClient.Tests
{
    /// <summary>
    /// Online scans against stubs/sudf-server with its sample catalog (catalog.json).
    /// </summary>
    public class OnlineScanTests
    {
        /// <summary>
        /// These GUIDs must match the entries in catalog.json.
        /// </summary>
        private const string Bios = "7c1e0a52-0b7e-4d57-9a51-1d5d0b1f0a01";
        private const string Wlan = "7c1e0a52-0b7e-4d57-9a51-1d5d0b1f0a02";
        private const string Tool = "7c1e0a52-0b7e-4d57-9a51-1d5d0b1f0a03";

        /// <summary>
        /// The SysId and OS code are what the service matches against the catalog.
        /// </summary>
        private readonly SUDFParams _sysId = new SUDFParams { SysId = "8A7E", OS = "W1164_23H2" };
        private readonly List<string> _steps = new List<string>();
        private readonly ScanManager _manager = new ScanManager();

        public OnlineScanTests()
        {
            Machine.Reset();
            _manager.ScanProgressChanged += (s, e) => _steps.Add(e.ScanEventDetails.Substring(0, 3));
        }

        [Fact]
        public void ScanSUDFUpdateAsync_ReturnsTheCatalogUpdatesWithStatuses()
        {
            // The installed BIOS version must reach the catalog's version for Bios to be
            // Installed.
            Machine.Set(Machine.Bios, "BIOSVersion", "01.05.00");

            var e = Machine.Scan(m => m.ScanSUDFUpdateAsync(_sysId), _manager);

            Assert.Null(e.Error);
            Assert.Equal(new Dictionary<string, int>
            {
                [Bios] = (int)InstallStatus.Installed,
                [Wlan] = (int)InstallStatus.NotApplicable,   // its device is absent
                [Tool] = (int)InstallStatus.Available,
            }, e.ScanResult.Cast<SUDFUpdateResult>().ToDictionary(o => o.GUID, o => o.Status));
            Assert.Equal(new[] { "[1]", "[2]", "[3]", "[4]", "[5]" }, _steps);
            // LoadJsonFile reports its outcome through this ref argument, and the outcome is not
            // asserted.
            FileLoadResult loaded = FileLoadResult.Successful;
            // The online scan saves the service response as UpdatesMeta.json, the same file the
            // local custom scans read, and it keeps the catalog order.
            var saved = FileHelper.LoadJsonFile<GetUpdatesBySysIdResponse>(Path.Combine(SharedCommon.ProgramFilesDeviceDirectory, "UpdatesMeta.json"), ref loaded);
            Assert.Equal(new[] { Bios, Wlan, Tool }, saved.Updates.Select(o => o.Guid));
        }

        [Fact]
        public void FaultedRequest_GivesU7()
        {
            // A blank SysId is rejected by the service. The session error then records U_7
            // followed by the service's status and the rejected field.
            var e = Machine.Scan(m => m.ScanSUDFUpdateAsync(new SUDFParams { SysId = " ", OS = "W1164_23H2" }));   // sent empty: the service faults

            Assert.Empty(e.ScanResult);
            Assert.Contains("U_7:400(SysId)", Session.Instance.Error);
        }

        [Fact]
        public void ScanPrinterUpdateAsync_ListsTheProductUpdates()
        {
            // The uninstall entry's name and version are what printer detection compares against
            // the catalog titles, giving ps-4001 "installed" and ps-4002 "not installed".
            Machine.AddUninstall("Office Printer 100 Full Driver", "48.4.4600");

            var e = Machine.Scan(m => m.ScanPrinterUpdateAsync(new PrinterParams { ProductNumber = "X1Y23Z", OS = "W1164_23H2" }));

            Assert.Null(e.Error);
            Assert.Equal(new Dictionary<string, string> { ["ps-4001"] = "installed", ["ps-4002"] = "not installed" },
                         e.ScanResult.Cast<SUDFPrinterUpdate>().ToDictionary(o => o.GUID, o => o.Status));
        }

        [Fact]
        public void SamsungProductLine_CompletesEmptyWithoutTheService()
        {
            // This product line completes with no results and no error. Because no
            // X1Y23ZUpdatesMeta.json is written, no service response was saved.
            var e = Machine.Scan(m => m.ScanPrinterUpdateAsync(new PrinterParams { ProductNumber = "X1Y23Z", ProductLine = "e0" }));

            Assert.Null(e.Error);
            Assert.Empty(e.ScanResult);
            Assert.False(File.Exists(Path.Combine(SharedCommon.ProgramFilesDeviceDirectory, "X1Y23ZUpdatesMeta.json")));
        }

        [Fact]
        public void ScanPrinterUpdateAsync_NotPrinterParams_CompletesWithAnError()
        {
            // Passing SUDFParams where PrinterParams are expected is reported through the
            // completion's Error, not thrown to the caller.
            var e = Machine.Scan(m => m.ScanPrinterUpdateAsync(new SUDFParams { SysId = "8A7E" }));

            Assert.NotNull(e.Error);
        }

        [Fact]
        public void Cancel_StopsTheScan_AndTheNextScanRuns()
        {
            var cancelled = new ManualResetEventSlim();
            var completed = new List<ScanCompletedEventArgs>();
            _manager.RunCompleted += (s, e) => completed.Add(e);
            // This handler stays subscribed for the second scan. The IsSet check ensures Cancel is
            // called only once, on the first "[2]".
            _manager.ScanProgressChanged += (s, e) =>
            {
                if (!cancelled.IsSet && e.ScanEventDetails.StartsWith("[2]"))
                {
                    _manager.Cancel();
                    cancelled.Set();
                }
            };

            _manager.ScanSUDFUpdateAsync(_sysId);
            Assert.True(cancelled.Wait(30000));
            // The sleep gives the cancelled scan time to finish, so any completion it raised is in
            // the list before the assert.
            Thread.Sleep(2000);   // longer than the rest of the scan takes
            Assert.True(completed.All(o => o.Cancelled && o.ScanResult == null));

            // The same manager accepts a new scan after a cancel.
            var next = Machine.Scan(m => m.ScanSUDFUpdateAsync(_sysId), _manager);

            Assert.False(next.Cancelled);
            Assert.Equal(3, next.ScanResult.Count);
            // The cancelled scan reported only "[1]" and "[2]", and the second scan then ran all
            // five steps.
            Assert.Equal(new[] { "[1]", "[2]", "[1]", "[2]", "[3]", "[4]", "[5]" }, _steps);
        }
    }
}
