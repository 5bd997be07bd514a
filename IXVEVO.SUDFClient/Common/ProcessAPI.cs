/*
 * Finds the SID of a process owner from its id, through a WMI Win32_Process query.
 */
using System.Management;

namespace IXVEVO.SUDFClient.Common
{
    internal static class ProcessAPI
    {
        /// <summary>
        /// The SID of the user who owns the process.
        /// </summary>
        internal static string GetSidFromPid(int pid)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId = " + pid))
            {
                foreach (ManagementObject process in searcher.Get())
                {
                    // Only the first match is used, and the Sid output of GetOwnerSid is returned.
                    // If no process matches, the result is null.
                    return process.InvokeMethod("GetOwnerSid", null, null)?["Sid"] as string;
                }
            }
            return null;
        }
    }
}
