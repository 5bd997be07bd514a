/*
 * Verifies the Authenticode signature of a file through WinVerifyTrust, then checks that the
 * subject of the signing certificate names the organization in LocalConstants.HP_COMPANY_NAME. The
 * file info is copied to unmanaged memory for the native call and freed afterwards, and every
 * failure comes out as false.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// Checks the Authenticode signature of a file with WinVerifyTrust.
    /// </summary>
    internal static class WinTrust
    {
        /// <summary>
        /// The policy action passed to WinVerifyTrust.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// Values for WINTRUST_DATA: no UI, so no dialog can appear; no revocation checking; and a
        /// file as the union choice.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;

        /// <summary>
        /// Both structs must keep native field order and widths, because wintrust.dll reads them by
        /// layout and by the size in cbStruct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            /// <summary>
            /// dwStateAction is left at 0, so WinVerifyTrust keeps no state data that would need
            /// closing afterwards.
            /// </summary>
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// True when the file has a valid signature whose certificate belongs to the company.
        /// </summary>
        internal static bool VerifyHPSignature(string file)
        {
            IntPtr pFile = IntPtr.Zero;
            try
            {
                var fileInfo = new WINTRUST_FILE_INFO();
                fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                fileInfo.pcwszFilePath = file;
                // The file member of WINTRUST_DATA is a pointer, so the file info is marshalled
                // into unmanaged memory, which also copies the path string there.
                pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(fileInfo, pFile, false);

                var data = new WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = WTD_UI_NONE;
                data.fdwRevocationChecks = WTD_REVOKE_NONE;
                data.dwUnionChoice = WTD_CHOICE_FILE;
                data.pFile = pFile;

                int result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
                // 0 means the signature verified. Any other value is logged as eight hex digits,
                // for example -1 as FFFFFFFF, and fails the check.
                if (result != 0)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Signature]WinVerifyTrust failed for " + file + ", result=0x" + result.ToString("X8"), DebugLog.IndentType.None);
                    return false;
                }

                string subject = X509Certificate.CreateFromSignedFile(file).Subject;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Signature]" + file + " is signed by " + subject, DebugLog.IndentType.None);
                // This is a substring test. With the name X, the subject "CN=Signer, O=X, C=US"
                // passes, and so would "O=X Labs".
                return subject.Contains("O=" + LocalConstants.HP_COMPANY_NAME);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Exception]Exception in VerifyHPSignature: " + ex.Message, DebugLog.IndentType.None);
                return false;
            }
            finally
            {
                if (pFile != IntPtr.Zero)
                {
                    // DestroyStructure frees the marshalled path string held inside the block, so
                    // it must run before FreeHGlobal releases the block itself.
                    Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(pFile);
                }
            }
        }
    }
}
