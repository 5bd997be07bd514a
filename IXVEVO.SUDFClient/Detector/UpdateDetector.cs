/*
 * Decides whether an update is not applicable, already installed or available on this device.
 * Applicability comes from matching the update's hardware IDs against those found under the
 * registry Enum tree, which are read once per detector and cached. The installed version is the
 * BIOS version for BIOS updates, or else the highest file version among the update's detail files.
 * Read failures are recorded in Session.Instance.Error and treated as no data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using Microsoft.Win32;

namespace IXVEVO.SUDFClient.Detector
{
    /// <summary>
    /// Detects whether an update applies to this device and whether it is installed.
    /// </summary>
    internal class UpdateDetector
    {
        private const string DEVICE_ENUM_PATH = @"SYSTEM\CurrentControlSet\Enum";

        private HashSet<string> _hardwareIds;

        internal InstallStatus ValidateSUDFUpdate(SUDFUpdate update)
        {
            // An update with a null or empty Devices list applies to every device. Otherwise at
            // least one of its IDs must be present, compared without regard to case.
            if (update.Devices != null && update.Devices.Count > 0 && !update.Devices.Exists(o => HardwareIds.Contains(o)))
            {
                return InstallStatus.NotApplicable;
            }

            // The type is matched to UPDATE_TYPE_BIOS without regard to case.
            string installedVersion = string.Equals(update.Type, LocalConstants.UPDATE_TYPE_BIOS, StringComparison.OrdinalIgnoreCase)
                                      ? GetBiosVersion()
                                      : GetFileVersion(update.DetailFiles);
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage($"[Update]Installed version of {update.Title}: {installedVersion}");
            // If no installed version can be read, the result is Available. Otherwise an equal or
            // newer version means Installed: for example, installed "1.2.10" against "1.2.9"
            // compares as versions and gives Installed.
            if (!string.IsNullOrEmpty(installedVersion) && CompareVersion(installedVersion, update.Version) >= 0)
            {
                return InstallStatus.Installed;
            }
            return InstallStatus.Available;
        }

        /// <summary>
        /// Compares as System.Version where both parse, else as ordinal strings.
        /// </summary>
        internal static int CompareVersion(string a, string b)
        {
            if (Version.TryParse(a, out Version versionA) && Version.TryParse(b, out Version versionB))
            {
                return versionA.CompareTo(versionB);
            }
            // If either side fails to parse, the strings are compared by character code, so "F.20"
            // against "F.21" gives a negative result.
            return string.CompareOrdinal(a, b);
        }

        /// <summary>
        /// Hardware IDs of the devices present, read once.
        /// </summary>
        private HashSet<string> HardwareIds
        {
            get
            {
                // A failure part-way leaves the IDs read so far in the set. Because the set is
                // then no longer null, this instance does not read the registry again.
                if (_hardwareIds == null)
                {
                    _hardwareIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        using (RegistryKey enumKey = Registry.LocalMachine.OpenSubKey(DEVICE_ENUM_PATH))
                        {
                            // Walks three levels of subkeys, enumerator, device and instance, and
                            // takes the multi-string HardwareID value of each instance. Instances
                            // without that value are skipped.
                            foreach (string enumerator in enumKey?.GetSubKeyNames() ?? new string[0])
                            {
                                using (RegistryKey enumeratorKey = enumKey.OpenSubKey(enumerator))
                                {
                                    foreach (string device in enumeratorKey.GetSubKeyNames())
                                    {
                                        using (RegistryKey deviceKey = enumeratorKey.OpenSubKey(device))
                                        {
                                            foreach (string instance in deviceKey.GetSubKeyNames())
                                            {
                                                using (RegistryKey instanceKey = deviceKey.OpenSubKey(instance))
                                                {
                                                    if (instanceKey.GetValue("HardwareID") is string[] ids)
                                                    {
                                                        _hardwareIds.UnionWith(ids);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Applicability then rests on whatever IDs were collected before the
                        // failure.
                        Session.Instance.Error.Add(LocalConstants.ERROR_CODE_PNP);
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Exception]Can't read the devices: " + e.Message);
                    }
                }
                return _hardwareIds;
            }
        }

        private string GetBiosVersion()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LocalConstants.BIOS_REGISTRY_PATH))
                {
                    // A missing key or value makes this line throw, which leads into the catch
                    // below.
                    return key.GetValue("BIOSVersion").ToString();
                }
            }
            catch (Exception e)
            {
                // The null returned here makes ValidateSUDFUpdate report Available.
                Session.Instance.Error.Add(LocalConstants.ERROR_CODE_BIOS);
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Exception]Can't read the BIOS version: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The highest FileVersion among the detail files that exist; each entry is a PathCreator code and the rest of the path.
        /// </summary>
        private string GetFileVersion(List<string> detailFiles)
        {
            string installedVersion = null;
            foreach (string detailFile in detailFiles ?? new List<string>())
            {
                // The prefix up to and including the first '>' is the PathCreator code. Entries
                // without '>' are used as full paths.
                int codeEnd = detailFile.IndexOf('>');
                // Leading backslashes are trimmed, because Path.Combine drops the base folder when
                // the second part is rooted. For example, "X>\App\a.dll" combines GetPath("X>")
                // with "App\a.dll".
                string path = codeEnd < 0
                              ? detailFile
                              : Path.Combine(PathCreator.GetPath(detailFile.Substring(0, codeEnd + 1)), detailFile.Substring(codeEnd + 1).TrimStart('\\'));
                if (File.Exists(path))
                {
                    string version = FileVersionInfo.GetVersionInfo(path).FileVersion;
                    // Missing files are skipped and the highest version under CompareVersion wins,
                    // so when no file exists the result is null.
                    if (installedVersion == null || CompareVersion(version, installedVersion) > 0)
                    {
                        installedVersion = version;
                    }
                }
            }
            return installedVersion;
        }
    }
}
