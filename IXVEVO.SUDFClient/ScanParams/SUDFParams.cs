/*
 * Carry the request settings that the update tasks read after casting IParams; the detect task
 * needs the CustomScanParams subclass.
 */
using System.Collections.Generic;
using System.Security.Policy;
using System.Web;

namespace IXVEVO.SUDFClient.ScanParams
{
    public class CustomScanParams : SUDFParams
    {
        /// <summary>
        /// Null means detect all updates; an empty list means detect none.
        /// </summary>
        public List<string> GUIDList { get; set; }
    }

    public class SUDFParams : IParams
    {
        public string Client { get; set; }
        public string SysId { get; set; }
        public string ProductLine { get; set; }
        public string OS { get; set; }
        public string Language { get; set; }
        public string Country { get; set; }
        public string Auto { get; set; }
        public string Optin { get; set; }
        public string SessionID { get; set; }
    }
}
