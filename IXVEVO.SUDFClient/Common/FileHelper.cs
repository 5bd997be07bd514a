using IXVEVO.SUDFClient.Common;
using System;
using System.IO;
using System.Runtime.ExceptionServices;

namespace IXVEVO.SUDFClient.Common
{
    internal static class FileHelper
    {
        internal static bool SaveFile(String content, String dir, String name)
        {
            try
            {
                if (string.IsNullOrEmpty(content))
                {
                    return false;
                }

                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                return new DataProtectTool().EncryptFile(content, Path.Combine(dir, name));                
            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Exception]Can't save file " + name + ", exception=" + exp.Message);
            }
            return false;               
        }

        internal static T LoadJsonFile<T>(String path, ref FileLoadResult loadResult) where T:class
        {
            T content = null;
            try
            {
                var tool = new DataProtectTool();
                var strContent = tool.DecryptFile(path, ref loadResult);
                if (loadResult != FileLoadResult.Successful)
                {
                    return content;
                }
                content = SerializeUtil.Deserialize<T>(strContent);
            }
            catch (Exception exp)
            {
                loadResult = FileLoadResult.LoadFailed;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Exception]Can't load file " + path + ", exception=" + exp.Message);
            }
            if (content == null)
            {
                loadResult = FileLoadResult.LoadFailed;
            }
            else
            {
                loadResult = FileLoadResult.Successful;
            }

            return content;
        }        

        [HandleProcessCorruptedStateExceptions]
        internal static bool VerifySignature(String fileName)
        {
            try {
                if (File.Exists(fileName))
                {

                    bool result = WinTrust.VerifyHPSignature(fileName);
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[info]VerifyHPSignature= " + fileName + " =" + result.ToString());
                    return result;
                } else
                {
                    return false;
                }
            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("VerifyHPSignature exception: " + exp.Message);
                return false;
            }
        }

        
        private static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            if (source.Exists)
            {
                Directory.CreateDirectory(target.FullName);

                // Copy each file into the new directory.
                foreach (FileInfo fileInfo in source.GetFiles())
                {
                    fileInfo.CopyTo(Path.Combine(target.FullName, fileInfo.Name), true);
                }

                // Copy each subdirectory using recursion.
                foreach (DirectoryInfo sourceSub in source.GetDirectories())
                {
                    DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(sourceSub.Name);
                    CopyAll(sourceSub, nextTargetSubDir);
                }
            }
        }

        internal static bool MoveFile(String sourcePath, String destFile)
        {
            if (!File.Exists(sourcePath))
            {
                return true;
            }
            //copy to dest
            try
            {
                File.Copy(sourcePath, destFile, true);                
            }
            catch (Exception exp)
            {
                if (DebugLog.IsDebug) if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Exception]Can't move file " + sourcePath + ", exception=" + exp.Message);
                return false;
            }
            return true;
        }

        internal static bool VerifyFiles(String folder, String dest)
        {
            bool allVerified = true;
            var folderInfo = new DirectoryInfo(folder);
            foreach (FileInfo fileInfo in folderInfo.GetFiles())
            {
                if (string.Compare(fileInfo.Extension, ".dll", true) == 0 || string.Compare(fileInfo.Extension, ".exe", true) == 0)
                {
                    if (!VerifySignature(fileInfo.FullName))
                    {
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Message]VerifySignature fail" + fileInfo.FullName);
                        allVerified = false;
                        break;
                    }
                }
                //copy to dest
                if (!MoveFile(fileInfo.FullName, Path.Combine(dest, fileInfo.Name)))
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Message]MoveFile fail" + fileInfo.FullName + " to " + dest);
                    allVerified = false;
                }
            }
            foreach (DirectoryInfo subFolderInfo in folderInfo.GetDirectories())
            {
                String destSubFolder = Path.Combine(dest, subFolderInfo.Name);
                if (!Directory.Exists(destSubFolder))
                {
                    Directory.CreateDirectory(destSubFolder);
                }
                allVerified = VerifyFiles(subFolderInfo.FullName, destSubFolder) && allVerified;
            }
            return allVerified;
        }        
    }
}
