using System.Runtime.Serialization;

namespace TwinCAT.Ads.Wcf.ErrorFaults
{
    /// <summary>
    /// Fault detail for any other error of the service.
    /// </summary>
    [DataContract]
    public class UnexpectedErrorFault
    {
        public UnexpectedErrorFault(string reason)
        {
            Reason = reason;
        }

        [DataMember]
        public string Reason { get; set; }
    }
}
