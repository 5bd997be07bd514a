/*
 * Define the result objects the detect task returns. IScanResult is a base class holding only
 * GUID, and SUDFUpdateResult copies the fields of a Model.SUDFUpdate once in its constructor,
 * renaming Guid and Desc and turning the Status enum into an int.
 */
using System.Collections.Generic;

namespace IXVEVO.SUDFClient.ScanResult
{
    public class IScanResult
    {
        public string GUID { get; set; }
    }

    public class SUDFUpdateResult : IScanResult
    {
        public SUDFUpdateResult(Model.SUDFUpdate update)
        {
            GUID = update.Guid;
            Title = update.Title;
            Description = update.Desc;
            Code = update.Code;
            Severity = update.Severity;
            Location = update.Location;
            LocationUI = update.LocationUI;
            Type = update.Type;
            Category = update.Category;
            Version = update.Version;
            SilentInstall = update.SilentInstall;
            ReturnCodes = update.ReturnCodes;
            AutoInstall = update.AutoInstall;
            StorePackages = update.StorePackages;
            // The detect task counts results whose int Status is 0, so the enum's underlying
            // values matter here.
            Status = (int)update.Status;
        }

        public string Code { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int Severity { get; set; }
        public string Location { get; set; }
        public string LocationUI { get; set; }
        public string Type { get; set; }
        public string Category { get; set; }
        public string Version { get; set; }
        public List<string> ReturnCodes { get; set; }
        public string SilentInstall { get; set; }
        public int AutoInstall { get; set; }
        public string StorePackages { get; set; }
        public int Status { get; set; }
    }
}
