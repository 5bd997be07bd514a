/*
 * Appends debug messages to a log file named after the caller, under the common application data
 * folder, but only once Init has found the registry Debug value equal to "1". Init must run first,
 * because it sets both the file path and IsDebug; until then IsDebug is false and every message is
 * dropped.
 */
using System;
using System.IO;
using System.Text;

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// Writes the debug log, when debug logging is switched on in the registry.
    /// </summary>
    internal static class DebugLog
    {
        internal enum IndentType
        {
            None
        }

        private static readonly object _logLock = new object();
        private static string _logFile;

        internal static bool IsDebug { get; private set; }

        internal static void Init(string name)
        {
            _logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), LocalConstants.PATH_NAME, "Logs", name + ".log");
            IsDebug = RegistryHelper.GetLMSoftwareKeyValue(LocalConstants.HPHC_HIVE, "Debug")?.ToString() == "1";
        }

        internal static void LogDebugMessage(string message, IndentType indentType = IndentType.None)
        {
            if (!IsDebug)
            {
                return;
            }
            // The lock keeps appends from several threads from interleaving. The folder is
            // recreated on each write, and any I/O failure is swallowed, so logging never throws
            // into the caller.
            lock (_logLock)
            {
                try
                {
                    StringBuilder logMessage = new StringBuilder();
                    logMessage.AppendDebuglogFormatString(message);
                    Directory.CreateDirectory(Path.GetDirectoryName(_logFile));
                    File.AppendAllText(_logFile, logMessage.ToString());
                }
                catch
                {
                    //no-op
                }
            }
        }
    }
}
