using System;
using System.Text;
using System.Security.Cryptography;

namespace IXVEVO.SUDFClient.Common
{
    public static class Extensions
    {
        public static void AppendDebuglogFormatString(this StringBuilder logMessage, string message)
        {
            logMessage.AppendLine(DateTime.Now.ToString() + ": " + message);
        }
    }
}
