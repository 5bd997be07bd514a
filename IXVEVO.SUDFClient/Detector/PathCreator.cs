/*
 * Turns a placeholder token such as "<WINSYSDIR>" into an absolute folder path on the current
 * machine. GetPath upper-cases the token and matches it in a switch. Each case asks
 * Environment.GetFolderPath directly, reads SharedCommon.ProgramFilesPath, or calls the private
 * helpers WindowsPath, GetSystemPath and GetProgramfilesPath, which are thin wrappers over
 * Environment special folders. The class keeps no state.
 */
using IXVEVO.SUDFClient.Common;
using System;
using System.Globalization;
using System.IO;

namespace IXVEVO.SUDFClient.Detector
{
    /// <summary>
    /// PATH code in the flags, converted to real path.
    /// </summary>
    internal class PathCreator
    {
        /// <summary>
        /// Convert PATH record to real path.
        /// </summary>
        /// <param name="code">PATH key</param>
        /// <returns>Real path</returns>
        internal static string GetPath(string code)
        {
            // Left empty when no case matches, so an unknown token yields "" rather than null.
            string path = string.Empty;
            // A fixed culture keeps the upper-casing independent of the thread culture, so
            // "<windir>" still matches "<WINDIR>"; a null code throws NullReferenceException here.
            code = code.ToUpper(new CultureInfo("en-US"));
            switch (code)
            {
                case "<COMMONFILESDIR>":
                    path = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);

                    break;
                case "<COMMONFILESDIRX86>":
                    // Appends "Common Files" to the path held in SharedCommon.ProgramFilesPath
                    // instead of asking Environment for an x86 folder.
                    path = Path.Combine(SharedCommon.ProgramFilesPath, "Common Files");

                    break;
                case "<DRIVERS>":
                    // With a System folder of "C:\Windows\System32" this gives
                    // "C:\Windows\System32\drivers".
                    path = Path.Combine(GetSystemPath(false), "drivers");
                    break;
                case "<DRIVERSX86>":
                    path = Path.Combine(GetSystemPath(true), "drivers");

                    break;
                case "<FONTDIR>":
                    path = Path.Combine(WindowsPath, "Fonts");
                    break;
                case "<PROGRAMFILES>":
                    path = GetProgramfilesPath(false);

                    break;
                // Resolves exactly as "<PROGRAMFILES>" does.
                case "<PROGRAMFILESDIR>":
                    path = GetProgramfilesPath(false);
                    break;
                case "<PROGRAMFILESDIRX86>":
                    path = GetProgramfilesPath(true);
                    break;
                case "<WINDIR>":
                    path = WindowsPath;
                    break;
                case "<WINSYSDIR>":
                    path = GetSystemPath(false);
                    break;
                case "<WINSYSDIRX86>":
                    path = GetSystemPath(true);
                    break;
                // All three disk tokens return the root of the System folder, e.g. "C:\"; the x86
                // variant does not use SystemX86.
                case "<WINDISK>":
                    path = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                    break;
                case "<WINSYSDISK>":
                    path = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                    break;
                case "<WINSYSDISKX86>":
                    path = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                    break;
                default:
                    break;
            }
            return path;
        }

        /// <summary>
        /// Gets OS's 'windows' path.
        /// </summary>
        private static string WindowsPath
        {
            get
            {
                // Takes the parent of the System folder, e.g. "C:\Windows\System32" gives
                // "C:\Windows".
                return Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)).FullName;
            }
        }

        /// <summary>
        /// Shows the system path.
        /// </summary>
        /// <param name="isX86">Notify os type</param>
        /// <returns>System path</returns>
        private static string GetSystemPath(bool isX86)
        {
            string path;
            // The flag only chooses between the SystemX86 and System special folders.
            if (isX86)
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            }
            else
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.System);
            }
            return path;

        }

        /// <summary>
        /// OS's ProgramFiles path
        /// </summary>
        /// <param name="isX86">Notify os type</param>
        /// <returns>Program files folder path.</returns>
        private static string GetProgramfilesPath(bool isX86)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // The ProgramFiles value read above is replaced when the x86 folder is requested.
            if (isX86)
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            }
            return path;
        }

    }
}
