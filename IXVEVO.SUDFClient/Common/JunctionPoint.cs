using System.IO;

namespace IXVEVO.SUDFClient.Common
{
    internal static class JunctionPoint
    {
        /// <summary>
        /// Whether the folder is a junction point (a reparse point).
        /// </summary>
        internal static bool Exists(string path)
        {
            return Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
    }
}
