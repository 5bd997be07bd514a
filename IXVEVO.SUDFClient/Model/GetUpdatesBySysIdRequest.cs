/*
 * Carries the fields of an updates request keyed by system id: use case, system id, country,
 * language, OS and an Auto value, each tagged with a DataMember name.
 */
namespace IXVEVO.SUDFClient.Model
{
    using System.Runtime.Serialization;

    public class GetUpdatesBySysIdRequest
    {
        [DataMember(Name = "UseCase")]
        public string UseCase { get; set; }

        [DataMember(Name = "SysId")]
        public string SysId { get; set; }

        [DataMember(Name = "Country")]
        public string Country { get; set; }

        [DataMember(Name = "Language")]
        public string Language { get; set; }

        [DataMember(Name = "OS")]
        public string OS { get; set; }

        [DataMember(Name = "OS")]
        public string Auto { get; set; }
    }
}
