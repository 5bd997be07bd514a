/*
 * Describes one update from an updates-by-system-id reply. It holds the update's Guid and Code,
 * title and description, severity and locations, type, category and version. It also carries the
 * affected devices, detail files, return codes, install settings and an install status.
 */
namespace IXVEVO.SUDFClient.Model
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using IXVEVO.SUDFClient.Common;

    public class SUDFUpdate
    {
        [DataMember(Name = "Guid")]
        public string Guid { get; set; }

        [DataMember(Name = "Code")]
        public string Code { get; set; }

        [DataMember(Name = "Title")]
        public string Title { get; set; }

        [DataMember(Name = "Desc")]
        public string Desc { get; set; }

        /// <summary>
        /// Severity is an integer, and so is AutoInstall further down, unlike the bool AutoInstall
        /// of PrinterUpdate.
        /// </summary>
        [DataMember(Name = "Severity")]
        public int Severity { get; set; }

        [DataMember(Name = "Location")]
        public string Location { get; set; }

        [DataMember(Name = "LocationUI")]
        public string LocationUI { get; set; }

        [DataMember(Name = "Type")]
        public string Type { get; set; }

        [DataMember(Name = "Category")]
        public string Category { get; set; }

        [DataMember(Name = "Version")]
        public string Version { get; set; }

        /// <summary>
        /// Devices, DetailFiles and ReturnCodes are string lists and stay null when never set.
        /// </summary>
        [DataMember(Name = "Devices")]
        public List<string> Devices { get; set; }

        [DataMember(Name = "DetailFiles")]
        public List<string> DetailFiles { get; set; }

        [DataMember(Name = "ReturnCodes")]
        public List<string> ReturnCodes { get; set; }

        [DataMember(Name = "SilentInstall")]
        public string SilentInstall { get; set; }

        [DataMember(Name = "AutoInstall")]
        public int AutoInstall { get; set; }

        [DataMember(Name = "StorePackages")]
        public string StorePackages { get; set; }

        /// <summary>
        /// The property is named Status but maps to the InstallStatus member and uses the
        /// InstallStatus type.
        /// </summary>
        [DataMember(Name = "InstallStatus")]
        public InstallStatus Status { get; set; }
    }
}
