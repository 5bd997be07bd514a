using System;

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// The Windows version of this device, from the registry.
    /// </summary>
    internal static class OSInformation
    {
        internal static string OSProductName
        {
            get { return GetValue("ProductName"); }
        }

        internal static string ReleaseID
        {
            get { return GetValue("DisplayVersion") ?? GetValue("ReleaseId"); }
        }

        /// <summary>
        /// ProductName still says Windows 10 on Windows 11, so the build tells them apart.
        /// </summary>
        internal static string OSVersionName
        {
            get
            {
                int.TryParse(GetValue("CurrentBuild"), out int build);
                return build >= 22000 ? "Windows 11" : "Windows 10";
            }
        }

        internal static string Architecture
        {
            get { return Environment.Is64BitOperatingSystem ? "64" : "32"; }
        }

        internal static string ReportOSVersion()
        {
            return $"{OSVersionName} {ReleaseID} {Architecture}";
        }

        private static string GetValue(string name)
        {
            return RegistryHelper.GetLMSoftwareKeyValue(LocalConstants.WINDOWS_OS_PRODUCT_NAME_PATH, name)?.ToString();
        }
    }
}
