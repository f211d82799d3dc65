using System.Runtime.Serialization;

namespace TwinCAT.Ads.Wcf.ErrorFaults
{
    /// <summary>
    /// Fault detail for an ADS exception that carries no error code.
    /// </summary>
    [DataContract]
    public class AdsErrorFault
    {
        public AdsErrorFault(string reason)
        {
            Reason = reason;
        }

        [DataMember]
        public string Reason { get; set; }
    }
}
