/*
 * Holds the reply to an updates-by-system-id request: a sequence number, the list of SUDFUpdate
 * entries and any FaultResponse items.
 */
namespace IXVEVO.SUDFClient.Model
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    public class GetUpdatesBySysIdResponse
    {
        [DataMember(Name = "Sequence")]
        public int Sequence { get; set; }

        [DataMember(Name = "Updates")]
        public List<SUDFUpdate> Updates { get; set; }

        [DataMember(Name = "FaultItemList")]
        public List<FaultResponse> FaultItemList { get; set; }
    }
}
