using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Security.AccessControl;
using System.Runtime.ExceptionServices;
using Microsoft.Win32;

namespace IXVEVO.SUDFClient.Common
{
    public class DataProtectTool
    {
        static object _saveLock = new object();
        static object _loadLock = new object();

        public bool EncryptFile(String fileContent, String destinationPath)
        {
            lock(_saveLock)
            {
                try
                {
                    byte[] buffer = System.Text.Encoding.Unicode.GetBytes(fileContent);
                    return internalEncryptFile(buffer, destinationPath);
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Exception]Exception in EncryptFile(byte[] fileContent): " + ex.Message, DebugLog.IndentType.None);
                }
            }
            return false;
        }

        public String DecryptFile(String filePath)
        {
            var loadResult = FileLoadResult.Successful;
            return DecryptFile(filePath, ref loadResult);
        }

        internal String DecryptFile(String filePath, ref FileLoadResult result)
        {
            lock (_loadLock)
            {
                result = FileLoadResult.Successful;
                if (File.Exists(filePath))
                {
                    FileStream stream = null;
                    try
                    {
                        stream = new FileStream(filePath, FileMode.Open);
                        int len = (int)stream.Length;
                        byte[] decryptedData = DecryptDataFromStream(GetRandomEntropy(), DataProtectionScope.LocalMachine,
                            stream, len);

                        return System.Text.Encoding.Unicode.GetString(decryptedData).Trim();
                    }
                    catch (Exception ex)
                    {
                        result = FileLoadResult.LoadFailed;
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Exception]Exception in DecryptFile: " + ex.Message, DebugLog.IndentType.None);
                        return String.Empty;
                    }
                    finally
                    {
                        if (stream != null)
                        {
                            stream.Close();
                        }
                    }
                }
                result = FileLoadResult.NotExist;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("File not exist: " + filePath, DebugLog.IndentType.None);
            }

            return String.Empty;
        }

        public void EncryptString(String name, String value)
        {
            try
            {
                byte[] random = GetRandomEntropy();

                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"IXVEVO\DeviceUpdate\Protected", true);
                if (key == null)
                {
                    //uninstall case, don't continue to process
                    return;
                }
                byte[] buffer = ProtectedData.Protect(System.Text.Encoding.Unicode.GetBytes(value), random, DataProtectionScope.LocalMachine);
                key.SetValue(name, buffer, RegistryValueKind.Binary);
                key.Close();
            }
            catch (Exception)
            {
            }
        }

        public String DecryptString(String name)
        {
            try
            {
                byte[] random = GetRandomEntropy();

                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"IXVEVO\DeviceUpdate\Protected");
                if (key == null)
                {
                    return String.Empty;
                }
                byte[] cypherText = (byte[])key.GetValue(name, null);
                byte[] plaintext = null;
                if (cypherText != null && cypherText.Length > 0)
                {
                    plaintext = ProtectedData.Unprotect(cypherText, random, DataProtectionScope.LocalMachine);
                }
                if (plaintext != null && plaintext.Length > 0)
                {
                    key.Close();
                    return Encoding.Unicode.GetString(plaintext);
                }
                key.Close();
            }
            catch (Exception)
            {
            }
            return String.Empty;

        }

        internal string AesDecryptString(string encryptedString, string key, string IV)
        {
            var decryptedString = "";
            try
            {
                var encryptedStringByte = Convert.FromBase64String(encryptedString);
                var keybytes = GetSHA256Hash(key);
                var IVBytes = GetSHA256Hash(IV);
                Array.Resize(ref IVBytes, 16);

                using (var aes = new AesManaged())
                {
                    var decrypt = aes.CreateDecryptor(keybytes, IVBytes);
                    using (var memory = new MemoryStream(encryptedStringByte))
                    {
                        using (var crypto = new CryptoStream(memory, decrypt, CryptoStreamMode.Read))
                        {
                            using (var reader = new StreamReader(crypto))
                            {
                                decryptedString = reader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in AesDecryptString method:" + ex.Message, DebugLog.IndentType.None);
            }
            return decryptedString;
        }

        private byte[] GetSHA256Hash(string plainString)
        {
            try
            {
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    return sha256.ComputeHash(Encoding.UTF8.GetBytes(plainString));
                }
            }
            catch (Exception ex)
            {
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetMD5Hash method:" + ex.Message, DebugLog.IndentType.None);
                return new byte[32];
            }

        }

        private bool internalEncryptFile(byte[] fileContent, String destinationPath)
        {
            bool isSuccess = false;

            FileStream stream = null;
            try
            {
                stream = new FileStream(destinationPath, FileMode.Create);
                isSuccess = EncryptDataToStream(
                    fileContent,
                    GetRandomEntropy(),
                    DataProtectionScope.LocalMachine,
                    stream) > 0;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("internalEncrptFile result: " + isSuccess.ToString());
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Exception]Exception in internalEncrptFile: " + ex.ToString(), DebugLog.IndentType.None);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            FileACLUtil.RemoveFileSecurity(destinationPath);

            return isSuccess;
        }

        private byte[] GetRandomEntropy()
        {
            String obfuscated = "ENTROPY_PLACEHOLDER".Replace("1", " ").Replace("3", " ").Replace("5", " ").Replace("7", " ").Replace("0", " ");
            obfuscated = obfuscated.Replace(" ", String.Empty);  
            return GetHash(obfuscated);
        }

        static byte[] GetHash(string inputString)
        {
            return System.Text.Encoding.UTF8.GetBytes(inputString);
        }

        private int EncryptDataToStream(byte[] buffer,
                                                byte[] entropy,
                                               DataProtectionScope scope,
                                               Stream stream)
        {
            if (buffer == null || buffer.Length <= 0
                || entropy.Length <= 0 || entropy == null
                || stream == null)
                return 0;

            int length = 0;

            try
            {
                byte[] encryptedData = ProtectedData.Protect(buffer, entropy, scope);
                if (stream.CanWrite && encryptedData != null)
                {
                    stream.Write(encryptedData, 0, encryptedData.Length);
                    length = encryptedData.Length;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Exception]Exception in EncryptDataToStream: " + ex.Message, DebugLog.IndentType.None);
            }
            return length;
        }

        private byte[] DecryptDataFromStream(byte[] entropy, DataProtectionScope scope,
                                        Stream stream, int length)
        {
            if (stream == null || length <= 0
                || entropy == null || entropy.Length == 0)
                return new byte[0];

            byte[] inBuffer = new byte[length];
            byte[] outBuffer = null;

            try
            {
                if (stream.CanRead)
                {
                    stream.Read(inBuffer, 0, length);
                    outBuffer = ProtectedData.Unprotect(inBuffer, entropy, scope);
                }
                else
                {
                    if(DebugLog.IsDebug)DebugLog.LogDebugMessage("[Info] Inside DecryptDataFromStream, could not read the stream.", DebugLog.IndentType.None);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)DebugLog.LogDebugMessage("[Exception]Exception in DecryptDataFromStream: " + ex.Message, DebugLog.IndentType.None);
                throw;
            }

            return outBuffer;
        }
    }
}
