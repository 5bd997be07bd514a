namespace IXVEVO.SUDFClient.Model
{
    public class SUDFPrinterUpdate : SwlsObject
    {
        /// <summary>
        /// Product name of IXVEVO product
        /// </summary>
        public string ModelName { get; set; }

        /// <summary>
        /// Sharepoint item name
        /// </summary>
        public string Identifier { get; set; }

        /// <summary>
        /// Sharepoint item type
        /// </summary>
        public string IdentifierType { get; set; }

        public bool VersionAsText { get; set; }

        public int FileSize { get; set; }

        /// <summary>
        /// Identifies an operating system family, which is implied by a Software Title.
        /// </summary>
        public int LegacyOsId { get; set; }

        /// <summary>
        /// Sharepoint folder ExternalySignedFolder
        /// </summary>
        public bool ExternalySigned { get; set; }

        /// <summary>
        /// Software Title property: Operating System name.
        /// </summary>
        public string[] OSDetail { get; set; }

        /// <summary>
        /// SOAR softwaretype of SUDF
        /// </summary>
        public string SoarSoftwareType { get; set; }

        /// <summary>
        /// SOAR SoftwareSubType of SUDF
        /// </summary>
        public string SoarSoftwareSubType { get; set; }

        public string InstallCmd { get; set; }

        public string SilentInstallCmd { get; set; }

        /// <summary>
        /// Flag to determine if the update is auto installed.
        /// </summary>
        public bool AutoInstall { get; set; }

        public string CompressionType { get; set; }
    }
}
