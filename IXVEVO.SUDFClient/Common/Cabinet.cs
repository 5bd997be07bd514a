using System;
using System.Diagnostics;

namespace IXVEVO.SUDFClient.Common
{
    internal delegate uint PSP_FILE_CALLBACK(uint context, uint notification, IntPtr param1, IntPtr param2);

    /// <summary>
    /// Process SetupIterateCabinet actions
    /// </summary>
    internal enum SetupIterateCabinetAction : uint
    {
        Iterate = 0x00000000,
        Extract = 0x00000001,
    }

    /// <summary>
    /// Return codes for callback function processing a SPFILENOTIFY_FILEOP_DELETE or a SPFILENOTIFY_FILEOP_RENAME notification.
    /// </summary>
    internal enum FILEOP : uint
    {
        /// <summary>
        /// Abort the delete/rename operation.
        /// </summary>
        FILEOP_ABORT = 0x00000000,
        /// <summary>
        /// Perform the requested delete/rename operation.
        /// </summary>
        FILEOP_DOIT = 0x00000001,
        /// <summary>
        /// Skip the delete/rename operation.
        /// </summary>
        FILEOP_SKIP = 0x00000002,
    }
}
