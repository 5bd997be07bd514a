/*
 * Gathers the query values for a printer-updates lookup, each serialized under the DataMember name
 * shown. These are product number, model name, use case, LC, CC, PID, OS, OS code and the
 * ignoreLocale flag. GetKey folds the same nine values into one string.
 */
namespace IXVEVO.SUDFClient.Model
{
    using System.Runtime.Serialization;

    [DataContract]
    public class GetPrinterUpdatesParams
    {
        [DataMember(Name = "productNumber")]
        public string productNumber { get; set; }

        [DataMember(Name = "modelName")]
        public string ModelName { get; set; }

        [DataMember(Name = "UseCase")]
        public string UseCase { get; set; }

        [DataMember(Name = "Lc")]
        public string LC { get; set; }

        [DataMember(Name = "Cc")]
        public string CC { get; set; }

        [DataMember(Name = "Pid")]
        public string PID { get; set; }

        [DataMember(Name = "OS")]
        public string OS { get; set; }

        [DataMember(Name = "OSCode")]
        public string OSCode { get; set; }

        [DataMember(Name = "ignoreLocale")]
        public bool ignoreLocale { get; set; }

        /// <summary>
        /// generate the key of dict;
        /// we cache the results using this string as key
        /// </summary>
        /// <returns></returns>
        public string GetKey()
        {
            // Puts a dot before each of the nine values, with UseCase placed after PID rather than
            // in declaration order. A null gives an empty slot, and the bool prints as True or
            // False. For example, A1, M, en, us, p, u, w, 10 and true give
            // .A1.M.en.us.p.u.w.10.True.
            return string.Format(".{0}.{1}.{2}.{3}.{4}.{5}.{6}.{7}.{8}", productNumber, ModelName, LC, CC, PID, UseCase, OS, OSCode, ignoreLocale);
        }


    }
}
