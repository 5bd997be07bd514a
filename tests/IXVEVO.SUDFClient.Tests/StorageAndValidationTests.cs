/*
 * Covers protected storage round trips in files and the registry, the OS code built from registry
 * values, and the validators for commands, URLs, file paths and linked folders. The constructor
 * runs Machine.Reset before every test, so the registry and session start clean.
 */
using System;
using System.IO;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.ScanParams;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.SUDFClient.Tests
{
    /// <summary>
    /// Protected storage, the OS code sent to the web service, and the command, URL and path checks.
    /// </summary>
    public class StorageAndValidationTests
    {
        public StorageAndValidationTests()
        {
            Machine.Reset();
        }

        [Fact]
        public void DataProtectTool_File_RoundTrips()
        {
            var tool = new DataProtectTool();
            string file = Path.GetFullPath("protected.bin");

            // A non-ASCII character checks that text survives the round trip. Reading the file as
            // UTF-16 must not reveal the plain value.
            Assert.True(tool.EncryptFile("{\"key\":\"plain-value-ü\"}", file));
            Assert.DoesNotContain("plain-value", File.ReadAllText(file, System.Text.Encoding.Unicode));
            Assert.Equal("{\"key\":\"plain-value-ü\"}", tool.DecryptFile(file));
            // A missing file decrypts to an empty string rather than throwing.
            Assert.Equal(string.Empty, tool.DecryptFile(file + ".missing"));
            // Bytes that were never protected also decrypt to an empty string.
            File.WriteAllBytes(file, System.Text.Encoding.Unicode.GetBytes("not protected"));
            Assert.Equal(string.Empty, tool.DecryptFile(file));
        }

        [Fact]
        public void DataProtectTool_Registry_RoundTrips()
        {
            // The Protected key is created first so that EncryptString has a key to write under.
            Registry.LocalMachine.CreateSubKey(@"IXVEVO\DeviceUpdate\Protected").Close();
            var tool = new DataProtectTool();

            tool.EncryptString("Token", "secret");

            // The value is stored as binary data under the given name.
            Assert.IsType<byte[]>(Registry.LocalMachine.OpenSubKey(@"IXVEVO\DeviceUpdate\Protected").GetValue("Token"));
            Assert.Equal("secret", tool.DecryptString("Token"));
            Assert.Equal(string.Empty, tool.DecryptString("Missing"));
        }

        /// <summary>
        /// Both cases share the ProductName "Windows 10 Pro", yet build 22631 gives W1164_23H2 and
        /// build 19045 gives W1064_2009. The build number decides the prefix, and DisplayVersion or
        /// ReleaseId supplies the suffix.
        /// </summary>
        [Theory]
        [InlineData("22631", "23H2", null, "W1164_23H2")]
        [InlineData("19045", null, "2009", "W1064_2009")]
        public void OSParamsCreator_BuildsTheOSCode(string build, string displayVersion, string releaseId, string expected)
        {
            Machine.Set(Machine.OS, "ProductName", "Windows 10 Pro");
            Machine.Set(Machine.OS, "CurrentBuild", build);
            // Only one of DisplayVersion and ReleaseId is written, so the second case checks the
            // ReleaseId fallback.
            Machine.Set(Machine.OS, displayVersion == null ? "ReleaseId" : "DisplayVersion", displayVersion ?? releaseId);

            // Create returns an array, and its first element is the OS code.
            Assert.Equal(expected, new OSParamsCreator().Create()[0]);
        }

        /// <summary>
        /// A parent-relative path, a UNC share, a URL and a bare IP address must each fail all
        /// three validators.
        /// </summary>
        [Theory]
        [InlineData(@"..\setup.exe")]
        [InlineData(@"\\server\share\setup.exe")]
        [InlineData("https://dl.vendor.example/setup.exe")]
        [InlineData("127.0.0.1")]
        public void FieldValidator_RefusesPathsAndAddresses(string cmd)
        {
            Assert.False(FieldValidator.IsValidCommand(cmd));
            Assert.False(FieldValidator.IsValidCommandField(cmd));
            Assert.False(FieldValidator.IsValidCommandLineArgs(cmd));
        }

        [Fact]
        public void FieldValidator_EmptyCommand_OnlyFieldsMayBeEmpty()
        {
            // A full command must be non-empty, while a command field may be empty and arguments
            // may be null.
            Assert.True(FieldValidator.IsValidCommand("setup.exe /s"));
            Assert.False(FieldValidator.IsValidCommand(""));
            Assert.True(FieldValidator.IsValidCommandField(""));
            Assert.True(FieldValidator.IsValidCommandLineArgs(null));
        }

        /// <summary>
        /// Accepted URLs must be on an allowed host with no query string and no ".." segment. Both
        /// https and ftp pass.
        /// </summary>
        [Theory]
        [InlineData("https://dl.vendor.example/pub/sp1.exe", true)]
        [InlineData("ftp://ftp.corp.example/pub/sp1.exe", true)]
        [InlineData("https://dl.vendor.example/pub/sp1.exe?x=1", false)]
        [InlineData("https://dl.other.example/pub/sp1.exe", false)]
        [InlineData("https://dl.vendor.example/pub/../sp1.exe", false)]
        [InlineData("not a url", false)]
        public void FieldValidator_IsValidURL(string url, bool expected)
        {
            Assert.Equal(expected, FieldValidator.IsValidURL(url));
        }

        [Fact]
        public void FileValidator_VerifyFilePath_AllowsOnlyTheSupportFolders()
        {
            // The allowed folder lies under CommonApplicationData, and the backslashes are kept as
            // written.
            string allowed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO\\HPX Support");

            Assert.True(FileValidator.VerifyFilePath(allowed + "\\sp1.exe"));
            Assert.False(FileValidator.VerifyFilePath("/var/tmp/sp1.exe"));
            // A shared prefix alone is not enough, so a sibling folder whose name only starts with
            // the allowed one is rejected, as are ".." escapes and relative paths.
            Assert.False(FileValidator.VerifyFilePath(allowed + "Old\\sp1.exe"));
            Assert.False(FileValidator.VerifyFilePath(allowed + "\\..\\sp1.exe"));
            Assert.False(FileValidator.VerifyFilePath("IXVEVO\\HPX Support\\sp1.exe"));
        }

        [Fact]
        public void FileValidator_RefusesAFolderThatIsALink()
        {
            string target = Path.GetFullPath("linktarget");
            string link = Path.GetFullPath("linkfolder");
            Directory.CreateDirectory(target);
            // This removes a link left by an earlier run so that ln can create it again.
            File.Delete(link);
            var ln = System.Diagnostics.Process.Start("ln", $"-s \"{target}\" \"{link}\"");
            ln.WaitForExit();

            // The same file name is refused through the symbolic link but accepted through its
            // real target folder.
            Assert.False(FileValidator.IsValidFileFormat(link + "/sp1.exe"));
            Assert.True(FileValidator.IsValidFileFormat(target + "/sp1.exe"));
        }
    }
}
