using System.Runtime.Serialization;

namespace TwinCAT.Ads.Wcf.ErrorFaults
{
    /// <summary>
    /// Fault detail for an error code returned by the device (AdsErrorException).
    /// </summary>
    [DataContract]
    public class AdsErrorErrorFault
    {
        public AdsErrorErrorFault(string reason, AdsErrorCode errorCode)
        {
            Reason = reason;
            ErrorCode = errorCode;
        }

        [DataMember]
        public string Reason { get; set; }

        [DataMember]
        public AdsErrorCode ErrorCode { get; set; }
    }
}
