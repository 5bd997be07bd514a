/*
 * Holds a flattened update result, all as strings, that can be handled as an IScanResult. Equality
 * is by value: two objects are equal when all seventeen properties declared here match. The hash
 * uses seven of those same properties, so equal objects always hash alike. The cast in Equals
 * accepts derived types, so SUDFPrinterUpdate objects are compared only on these base properties.
 */
namespace IXVEVO.SUDFClient.Model
{
    using IXVEVO.SUDFClient.ScanResult;

    /// <summary>
    /// Responses object of new swagger involved GetPrinterUpdates method
    /// </summary>
    public class SwlsObject : IScanResult
    {
        public string SoftwareId { get; set; }

        public string PID { get; set; }

        public string ProductNumber { get; set; }

        public string FriendlyName { get; set; }

        public string LC { get; set; }

        public string CC { get; set; }

        public string Type { get; set; }

        public string UpgradeCode { get; set; }

        public string Version { get; set; }

        public string MinVersion { get; set; }

        public string Function { get; set; }

        public string FtpURL { get; set; }

        public string HelpURL { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Status { get; set; }

        public string OldVersion { get; set; }

        public override bool Equals(object obj)
        {
            // The as-cast gives null for a null argument or an unrelated type, and both cases fall
            // through to false.
            var entry = obj as SwlsObject;
            if (entry != null)
            {
                // String == is an ordinal, case-sensitive match, and two nulls count as equal.
                if (entry.SoftwareId == this.SoftwareId && entry.PID == this.PID && entry.ProductNumber == this.ProductNumber &&
                 entry.FriendlyName == this.FriendlyName && entry.LC == this.LC && entry.CC == this.CC && entry.Type == this.Type && entry.UpgradeCode == this.UpgradeCode &&
                 entry.Version == this.Version && entry.MinVersion == this.MinVersion && entry.Function == this.Function && entry.FtpURL == this.FtpURL &&
                 entry.HelpURL == this.HelpURL && entry.Title == this.Title && entry.Description == this.Description && entry.Status == this.Status && entry.OldVersion == this.OldVersion)
                {
                    return true;
                }
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Joins SoftwareId, ProductNumber, LC, CC, UpgradeCode, FtpURL and Title with a bullet
            // character and hashes that string; with all seven null it is just six bullets.
            // Objects that differ only in other fields share a hash but still compare unequal.
            return string.Format("{0}•{1}•{2}•{3}•{4}•{5}•{6}", this.SoftwareId, this.ProductNumber, this.LC, this.CC, this.UpgradeCode, this.FtpURL, this.Title).GetHashCode();
        }
    }
}
