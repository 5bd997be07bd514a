/*
 * Holds compile-time values shared across the client: the API host and metadata file name,
 * update-type labels, progress log messages, numbered script phase labels, registry subkey paths,
 * a detection timeout, exit codes and error-code templates. The values have no behaviour; callers
 * read them directly.
 */
using System;

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// Define all the constants which will not be published to external.
    /// </summary>
    internal class LocalConstants
    {
        internal const string HP_COMPANY_NAME = "IXVEVO";
        internal const string FOLDER_NAME = "HPX Support";
        /// <summary>
        /// Equals HP_COMPANY_NAME and FOLDER_NAME joined by a backslash, so if either name changes
        /// the three must be kept in step.
        /// </summary>
        internal const string PATH_NAME = @"IXVEVO\HPX Support";
        internal const string SERVER_HOST = "https://sudf-api.example/v3";
        internal const string SUDF_UPDATE_FILE_NAME = @"UpdatesMeta.json";
        internal const string UPDATE_TYPE_DRIVER = "Driver";
        internal const string UPDATE_TYPE_BIOS = "Bios";
        internal const string UPDATE_TYPE_APPLICATION = "Application";
        internal const string START_DOWNLOAD_SUDF_UPDATE_FILES = "Start download SUDF update files.";
        internal const string END_DOWNLOAD_SUDF_UPDATE_FILES = "End download SUDF update files.";
        internal const string START_DETECT_SUDF_UPDATES = "Start detect SUDF updates.";
        internal const string END_DETECT_SUDF_UPDATES = "End detect SUDF updates.";
        internal const string START_SAVE_SUDF_FILES = "Start Save SUDF files.";
        // ******HPSA SCRIPT CONSTANTS******
        internal const string HPSA_SCRIPT_PHASE_ONE = "[1] - [Active Check launch]";
        /// <summary>
        /// Phase labels carry a bracketed number and a bracketed name, numbered one to five in
        /// order.
        /// </summary>
        internal const string HPSA_SCRIPT_PHASE_TWO = "[2] - [Check for updates]";
        internal const string HPSA_SCRIPT_PHASE_THREE = "[3] - [Collecting standard inventory]";
        internal const string HPSA_SCRIPT_PHASE_FOUR = "[4] - [Detecting SysID objects]";
        internal const string HPSA_SCRIPT_PHASE_FIVE = "[5] - [End of the process]";
        //**Registry key path for test server**
        internal const string TEST_SERVER_REGISTRY_PATH = @"IXVEVO\DeviceUpdateTest";
        //Registry key path for model
        internal const string SYSTEM_REGISTRY_PATH = @"HARDWARE\DESCRIPTION\System";
        /// <summary>
        /// BIOS_REGISTRY_PATH is a subkey of SYSTEM_REGISTRY_PATH. These paths and the Windows
        /// product path have no root hive, so they only mean something once opened under one.
        /// </summary>
        internal const string BIOS_REGISTRY_PATH = @"HARDWARE\DESCRIPTION\System\BIOS";
        internal const string WINDOWS_OS_PRODUCT_NAME_PATH = @"Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// PROGRESS_HIVE sits under HPHC_HIVE. Like the other hive constants here, it is a relative
        /// subkey path and not a root hive.
        /// </summary>
        internal const string PROGRESS_HIVE= @"IXVEVO\DeviceUpdate\Progress";
        internal const string HPHC_HIVE = @"IXVEVO\DeviceUpdate";
        internal const string TCS_HIVE = @"IXVEVO\TCS";
        internal const string HPSSF_HIVE = @"IXVEVO\HPSSF";
        /// <summary>
        /// 3 * 60 * 1000 is 180000. Read as milliseconds, which is the usual unit for .NET waits,
        /// that is three minutes.
        /// </summary>
        internal const int DETECTION_EXE_TIMEOUT = 3 * 60 * 1000;
        /// <summary>
        /// Exit codes are stored as strings, so they must be compared as text, not as integers.
        /// </summary>
        internal const string SUCCESS_EXITCODE = "1";
        internal const string FAILED_EXITCODE = "0";


        /// <summary>
        /// U_1 to U_6 are fixed strings. U_7 and U_8 carry a {0} slot and must go through
        /// string.Format; for example, string.Format(ERROR_CODE_GENERAL_UPDATE, "x") gives "U_8:x".
        /// </summary>
        internal const string ERROR_CODE_PNP = "U_1";
        internal const string ERROR_CODE_REGISTRY = "U_2";
        internal const string ERROR_CODE_BIOS = "U_3";
        internal const string ERROR_CODE_NO_UPDATE_META = "U_4";
        internal const string ERROR_CODE_LOAD_UPDATE_META = "U_5";
        internal const string ERROR_CODE_SAVE_UPDATE_META = "U_6";
        internal const string ERROR_CODE_DOWNLOAD_UPDATE_META = "U_7:{0}";
        internal const string ERROR_CODE_GENERAL_UPDATE = "U_8:{0}";
    }
}
