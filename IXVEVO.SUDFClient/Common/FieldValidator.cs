using System;
using System.Net;

namespace IXVEVO.SUDFClient.Common
{
    public static class FieldValidator
    {
        public static bool IsValidCommand(String cmd)
        {
            if (string.IsNullOrEmpty(cmd))
            {
                return false;
            }
            if (cmd.Contains("..") || cmd.Contains(@".\") || cmd.StartsWith(@"\") || cmd.Contains("..")
                   || cmd.Contains(@"\\") || cmd.Trim().StartsWith("http") || cmd.Trim().StartsWith("ftp")
                   || IPAddress.TryParse(cmd.Trim(), out var _))
            {
                return false;
            }

            return true;
        }

        public static bool IsValidCommandField(String cmd)
        {
            if (string.IsNullOrEmpty(cmd))
            {
                return true;
            }
            if (cmd.Contains("..") || cmd.Contains(@".\") || cmd.StartsWith(@"\") || cmd.Contains("..")
                   || cmd.Contains(@"\\") || cmd.Trim().StartsWith("http") || cmd.Trim().StartsWith("ftp")
                   || IPAddress.TryParse(cmd.Trim(), out var _))
            {
                return false;
            }

            return true;
        }

        public static bool IsValidCommandLineArgs(String cmd)
        {
            if (string.IsNullOrEmpty(cmd))
            {
                return true;
            }
            if (cmd.Contains("..") || cmd.Contains(@".\") || cmd.StartsWith(@"\") || cmd.Contains("..")
                   || cmd.Contains(@"\\") || cmd.Trim().StartsWith("http") || cmd.Trim().StartsWith("ftp")
                   || IPAddress.TryParse(cmd.Trim(), out var _))
            {
                return false;
            }

            return true;
        }

        public static bool IsValidURL(String url)
        {
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Start validate URL: " + url);
            bool retVal = false;
           
            try
            {
                var testUri = new Uri(url);
                bool hostMatch = testUri.Host.EndsWith(".vendor.example") || testUri.Host.EndsWith(".corp.example") || testUri.Host.EndsWith(".cloud.example");
                bool hostStartMatch = (testUri.OriginalString.StartsWith("ftp://" + testUri.Host + "/")
                    || testUri.OriginalString.StartsWith("http://" + testUri.Host + "/")
                    || testUri.OriginalString.StartsWith("https://" + testUri.Host + "/"))
                    && !url.Contains("..") && !url.Contains(@"\\") && !url.Contains(@".\");
                if (string.IsNullOrEmpty(testUri.Query) & hostMatch & hostStartMatch)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("No query string valid = true");
                    retVal = true;
                }
               
            }
            catch
            {
                //no-op
            }

                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("End validate URL:");
            return retVal;
        }        
    }
}
