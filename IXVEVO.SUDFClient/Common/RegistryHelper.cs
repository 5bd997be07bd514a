/*
 * Reads one value under HKLM\SOFTWARE, and treats any failure as a missing value.
 */
using Microsoft.Win32;

namespace IXVEVO.SUDFClient.Common
{
    internal static class RegistryHelper
    {
        /// <summary>
        /// The value under HKLM\SOFTWARE\subKey, or null.
        /// </summary>
        internal static object GetLMSoftwareKeyValue(string subKey, string valueName, bool use64BitView = false)
        {
            try
            {
                // For a 32-bit process on a 64-bit system, the default view is the redirected
                // 32-bit view. use64BitView reads the 64-bit keys instead.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, use64BitView ? RegistryView.Registry64 : RegistryView.Default))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\" + subKey))
                {
                    return key?.GetValue(valueName);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
