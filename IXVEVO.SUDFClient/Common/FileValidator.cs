using System;
using System.IO;
using System.Linq;

namespace IXVEVO.SUDFClient.Common
{
    public class FileValidator
    {
      
        public static bool VerifyHPSignature(String fileName)
        {
            return WinTrust.VerifyHPSignature(fileName);
        }

        public static bool VerifyFilePath(String fileName)
        {
            //validate file name
            if (!IsValidFileFormat(fileName))
            {
                return false;
            }
            //file must be below one of the allowed folders
            String[] allowDriveFolders = new String[] {
                   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), LocalConstants.PATH_NAME),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), LocalConstants.PATH_NAME),
                   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps\\AD2F1837.myHP")
            };
            foreach (String allowFolder in allowDriveFolders)
            {
                if (fileName.ToLowerInvariant().StartsWith(allowFolder.ToLowerInvariant() + "\\"))
                {
                    //valid
                    return true;
                }
            }
            return false;
        }

        public static bool IsValidFileFormat(String fileName)
        {
            //verify only local file 
            //no slash in the beginning
            //no file with ".."
            //file path must be absolut file path (local file, no UNC)
            //File path must not reference hard links or directory junction points.
            if (!Path.IsPathRooted(fileName) || fileName.StartsWith(@"\") || fileName.Contains("..") || fileName.Contains(@".\"))
            {
                return false;
            }

            try
            {
                String windowsFolder = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Windows");
                String programFilesFolder = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Program Files");
                //avoid hard links outside the system folders
                if (!fileName.ToLowerInvariant().StartsWith(windowsFolder.ToLowerInvariant())
                    && !fileName.ToLowerInvariant().StartsWith(programFilesFolder.ToLowerInvariant())
                    && LinkChecker.GetFileSiblingHardLinks(fileName).Length >= 2)
                {
                    return false;
                }
            }
            catch (Exception)
            {
            }

            var fileFolder = fileName;
            if (!String.IsNullOrEmpty(Path.GetExtension(fileName)))
            {
                fileFolder = Path.GetDirectoryName(fileName);                
            }

            try
            {
                //avoid junction
                if (JunctionPoint.Exists(fileFolder))
                {
                    return false;
                }
            }
            catch (Exception)
            {
            }

            return true;
        }
    }
}
