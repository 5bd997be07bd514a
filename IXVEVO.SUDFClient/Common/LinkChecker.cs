/*
 * Lists every hard-link name of a file through the Win32 FindFirstFileNameW and FindNextFileNameW
 * enumeration, and turns each volume-relative name into a full path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace IXVEVO.SUDFClient.Common
{
    internal static class LinkChecker
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr FindFirstFileNameW(string lpFileName, uint dwFlags, ref uint stringLength, StringBuilder linkName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool FindNextFileNameW(IntPtr hFindStream, ref uint stringLength, StringBuilder linkName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);

        /// <summary>
        /// All the names (hard links) of the file, the file's own included.
        /// </summary>
        internal static string[] GetFileSiblingHardLinks(string file)
        {
            List<string> links = new List<string>();
            uint length = 1024;
            StringBuilder linkName = new StringBuilder((int)length);
            IntPtr handle = FindFirstFileNameW(file, 0, ref length, linkName);
            if (handle == INVALID_HANDLE_VALUE)
            {
                // Any failure of the first call, such as a missing file, gives an empty array
                // instead of an exception.
                return links.ToArray();
            }
            try
            {
                // Names come back without a drive, for example "\Data\a.txt". The root "C:\" is
                // trimmed to "C:", so the result is "C:\Data\a.txt".
                string volume = Path.GetPathRoot(file).TrimEnd('\\');
                do
                {
                    links.Add(volume + linkName);
                    // The API reads length as the buffer size in characters and overwrites it with
                    // the length it wrote, so it is set back to the capacity before each next
                    // call.
                    length = (uint)linkName.Capacity;
                }
                while (FindNextFileNameW(handle, ref length, linkName));
            }
            finally
            {
                // The find handle is closed even if building a name throws.
                FindClose(handle);
            }
            return links.ToArray();
        }
    }
}
