/*
 * Describes one fault returned by the service: the error type, the field at fault and its accepted
 * values, where the error arose, a return code and status text, plus a debug message and stack
 * trace. Both response classes use it as the item type of their FaultItemList.
 */
namespace IXVEVO.SUDFClient.Model
{
    using System.Runtime.Serialization;

    public class FaultResponse
    {
        [DataMember(Name = "AcceptedValues")]
        public string AcceptedValues { get; set; }

        [DataMember(Name = "FieldName")]
        public string FieldName { get; set; }

        [DataMember(Name = "ErrorType")]
        public string ErrorType { get; set; }

        [DataMember(Name = "Origin")]
        public string Origin { get; set; }

        [DataMember(Name = "ReturnCode")]
        public string ReturnCode { get; set; }

        [DataMember(Name = "StatusText")]
        public string StatusText { get; set; }

        [DataMember(Name = "DebugMessage")]
        public string DebugMessage { get; set; }

        [DataMember(Name = "DebugStackTrace")]
        public string DebugStackTrace { get; set; }

        public override string ToString()
        {
            // Builds a one-line summary of six fields in a fixed order and leaves out DebugMessage
            // and DebugStackTrace. A null field formats as empty text, so a fault with only
            // ErrorType X set gives
            // ErrorType=X,FieldName=,AcceptedValues=,Origin=,ReturnCode=,StatusText=.
            return string.Format("ErrorType={0},FieldName={1},AcceptedValues={2},Origin={3},ReturnCode={4},StatusText={5}",
                this.ErrorType, this.FieldName, this.AcceptedValues,
                this.Origin, this.ReturnCode, this.StatusText);
        }
    }
}
