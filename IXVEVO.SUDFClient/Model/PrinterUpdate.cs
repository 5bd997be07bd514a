/*
 * Models one entry of a printer-updates reply. It holds identity data, locale codes, type and
 * version, size, download and help links, OS details and install settings. Each property is tagged
 * with the JSON member name it maps to, so a Name value must match the reply exactly, including
 * the lower-case lc and cc. Many of the same fields also appear on SUDFPrinterUpdate and its base
 * SwlsObject.
 */
namespace IXVEVO.SUDFClient.Model
{
    using System.Runtime.Serialization;

    /// <summary>
    /// print the entry class of swagger's json data
    /// </summary>
    public class PrinterUpdate
    {
        [DataMember(Name = "SoftwareId")]
        public string SoftwareId { get; set; }

        [DataMember(Name = "ProductNumber")]
        public string ProductNumber { get; set; }

        /// <summary>
        /// An array, so one entry can list several product IDs, whereas SwlsObject keeps PID as a
        /// single string.
        /// </summary>
        [DataMember(Name = "PID")]
        public string[] PID { get; set; }

        [DataMember(Name = "ModelName")]
        public string ModelName { get; set; }

        [DataMember(Name = "lc")]
        public string lc { get; set; }

        [DataMember(Name = "cc")]
        public string cc { get; set; }

        [DataMember(Name = "Type")]
        public string Type { get; set; }

        [DataMember(Name = "Identifier")]
        public string Identifier { get; set; }

        [DataMember(Name = "IdentifierType")]
        public string IdentifierType { get; set; }

        /// <summary>
        /// Version and MinVersion are kept as text, and nothing in this class parses or orders
        /// them.
        /// </summary>
        [DataMember(Name = "Version")]
        public string Version { get; set; }

        [DataMember(Name = "VersionAsText")]
        public bool VersionAsText { get; set; }

        [DataMember(Name = "MinVersion")]
        public string MinVersion { get; set; }

        [DataMember(Name = "Function")]
        public string Function { get; set; }

        /// <summary>
        /// FileSize and LegacyOsId are plain ints and stay 0 when never set; FileSize cannot hold a
        /// value above int.MaxValue.
        /// </summary>
        [DataMember(Name = "FileSize")]
        public int FileSize { get; set; }

        [DataMember(Name = "LegacyOsId")]
        public int LegacyOsId { get; set; }

        [DataMember(Name = "Title")]
        public string Title { get; set; }

        [DataMember(Name = "Description")]
        public string Description { get; set; }

        [DataMember(Name = "FtpURL")]
        public string FtpURL { get; set; }

        [DataMember(Name = "HttpURL")]
        public string HttpURL { get; set; }

        [DataMember(Name = "HelpURL")]
        public string HelpURL { get; set; }

        /// <summary>
        /// ExternalySigned and AutoInstall are booleans, so they read as false when never set.
        /// </summary>
        [DataMember(Name = "ExternalySigned")]
        public bool ExternalySigned { get; set; }

        /// <summary>
        /// Like PID, OSDetail is an array and may hold several entries for one update.
        /// </summary>
        [DataMember(Name = "OSDetail")]
        public string[] OSDetail { get; set; }

        [DataMember(Name = "SoarSoftwareType")]
        public string SoarSoftwareType { get; set; }

        [DataMember(Name = "SoarSoftwareSubType")]
        public string SoarSoftwareSubType { get; set; }

        [DataMember(Name = "InstallCmd")]
        public string InstallCmd { get; set; }

        [DataMember(Name = "SilentInstallCmd")]
        public string SilentInstallCmd { get; set; }

        [DataMember(Name = "AutoInstall")]
        public bool AutoInstall { get; set; }

        [DataMember(Name = "CompressionType")]
        public string CompressionType { get; set; }

    }
}
