/*
 * A plain set of settable string properties passed as IParams; there is no validation or default,
 * so any property not assigned stays null.
 */
namespace IXVEVO.SUDFClient.ScanParams
{
    public class PrinterParams : IParams
    {
        public string ProductNumber { get; set; }
        public string ProductLine { get; set; }
        public string FriendlyName { get; set; }
        public string Client { get; set; }
        public string LC { get; set; }
        public string CC { get; set; }
        public string PID { get; set; }
        public string OS { get; set; }
        public string Auto { get; set; }
        public string ProductFeature { get; set; }
        public string ProductInstance { get; set; }
    }
}
