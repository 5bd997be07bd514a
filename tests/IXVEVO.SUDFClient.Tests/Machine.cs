using System;
using System.IO;
using System.Threading.Tasks;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.SUDFClient.Tests
{
    /// <summary>
    /// Seeds the machine data that detection reads (under Mono, HKLM lives in /etc/mono/registry)
    /// and the saved meta files, and runs a scan to its end.
    /// </summary>
    internal static class Machine
    {
        internal const string Bios = @"HARDWARE\DESCRIPTION\System\BIOS";
        internal const string Devices = @"SYSTEM\CurrentControlSet\Enum";
        internal const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        internal const string OS = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// A clean machine and a new session; the web service stand-in runs before any scan.
        /// </summary>
        internal static void Reset()
        {
            SudfServer.EnsureStarted();
            foreach (string key in new[] { Bios, Devices, Uninstall, OS })
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            if (Directory.Exists(SharedCommon.ProgramFilesDeviceDirectory))
            {
                Directory.Delete(SharedCommon.ProgramFilesDeviceDirectory, true);
            }
            SharedCommon.SysId = null;
            Session.Instance.Init();
        }

        internal static void Set(string key, string name, object value)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + key, name, value);
        }

        internal static void AddDevice(string instance, string hardwareId)
        {
            Set(Devices + @"\PCI\" + instance + @"\0", "HardwareID", new[] { hardwareId });
        }

        internal static void AddUninstall(string displayName, string displayVersion)
        {
            Set(Uninstall + @"\" + displayName, "DisplayName", displayName);
            Set(Uninstall + @"\" + displayName, "DisplayVersion", displayVersion);
        }

        /// <summary>
        /// Places a copy of a PE file, whose FileVersion detection reads, in the working directory.
        /// </summary>
        internal static void PlaceFile(string relativePath, Type fromAssemblyOf)
        {
            File.Copy(fromAssemblyOf.Assembly.Location, relativePath, true);
        }

        internal static void SaveMeta<T>(string fileName, T response)
        {
            Assert.True(FileHelper.SaveFile(SerializeUtil.Serialize(response), SharedCommon.ProgramFilesDeviceDirectory, fileName));
        }

        internal static ScanCompletedEventArgs Scan(Action<ScanManager> start, ScanManager manager = null)
        {
            manager = manager ?? new ScanManager();
            TaskCompletionSource<ScanCompletedEventArgs> completed = new TaskCompletionSource<ScanCompletedEventArgs>();
            manager.RunCompleted += (s, e) => completed.TrySetResult(e);
            start(manager);
            Assert.True(completed.Task.Wait(60000), "the scan did not complete");
            return completed.Task.Result;
        }
    }
}
