/*
 * Holds process-wide scan settings in static properties. Some are set by the caller, and others
 * are read from the registry again on every access. Step progress is written back to the registry.
 * Only values assigned through setters are kept in memory.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// State and settings shared by the engines and tasks of a scan.
    /// </summary>
    internal static class SharedCommon
    {
        private static string _sysId;

        internal static ScanTypeEnum ScanType { get; set; }

        internal static ScanModeEnum ScanMode { get; set; }

        internal static string Client { get; set; }

        /// <summary>
        /// The SysId a task was given, else the board of this device.
        /// </summary>
        internal static string SysId
        {
            get
            {
                // A null or empty SysId falls back to the BaseBoardProduct registry value, which
                // is read again on each access. It is null when the key or value is missing, and
                // setting "" brings the fallback back.
                if (string.IsNullOrEmpty(_sysId))
                {
                    return Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + LocalConstants.BIOS_REGISTRY_PATH, "BaseBoardProduct", null) as string;
                }
                return _sysId;
            }
            set { _sysId = value; }
        }

        internal static string ProgramFilesPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86); }
        }

        /// <summary>
        /// Folder of the saved update meta files.
        /// </summary>
        internal static string ProgramFilesDeviceDirectory
        {
            get { return Path.Combine(ProgramFilesPath, LocalConstants.PATH_NAME); }
        }

        internal static string ServerHost
        {
            // A ServerHost value under TEST_SERVER_REGISTRY_PATH overrides
            // LocalConstants.SERVER_HOST.
            get { return RegistryHelper.GetLMSoftwareKeyValue(LocalConstants.TEST_SERVER_REGISTRY_PATH, "ServerHost")?.ToString() ?? LocalConstants.SERVER_HOST; }
        }

        internal static string AnalysisAutoInstall
        {
            // A missing value reads as "0".
            get { return RegistryHelper.GetLMSoftwareKeyValue(LocalConstants.HPHC_HIVE, "AnalysisAutoInstall")?.ToString() ?? "0"; }
        }

        internal static void SetActiveCheckProgress(string progress)
        {
            SetProgressValue("Progress", progress);
        }

        internal static void SetProgressResult(bool result, int step)
        {
            // The value is named after the step, so step 3 writes "Step3", holding either
            // SUCCESS_EXITCODE or FAILED_EXITCODE.
            SetProgressValue("Step" + step, result ? LocalConstants.SUCCESS_EXITCODE : LocalConstants.FAILED_EXITCODE);
        }

        private static void SetProgressValue(string name, string value)
        {
            try
            {
                // Registry.SetValue creates the key when it is missing. A failure, such as no
                // write access, is only logged, so the scan goes on.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\" + LocalConstants.PROGRESS_HIVE, name, value);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Exception]Can't set progress " + name + ": " + e.Message);
            }
        }
    }
}
