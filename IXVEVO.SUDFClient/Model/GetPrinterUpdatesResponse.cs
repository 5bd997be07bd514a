/*
 * Holds the reply to a printer-updates query: a sequence number, the list of PrinterUpdate entries
 * and a list of FaultResponse items describing any errors.
 */
namespace IXVEVO.SUDFClient.Model
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class GetPrinterUpdatesResponse
    {
        [DataMember(Name = "Sequence")]
        public int Sequence { get; set; }

        [DataMember(Name = "PrinterUpdates")]
        public List<PrinterUpdate> PrinterUpdates { get; set; }

        [DataMember(Name = "FaultItemList")]
        public List<FaultResponse> FaultItemList { get; set; }
    }
}
