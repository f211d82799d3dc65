using System.Runtime.Serialization;

namespace TwinCAT.Ads.Wcf.ErrorFaults
{
    /// <summary>
    /// Fault detail for an argument that the service refuses.
    /// </summary>
    [DataContract]
    public class ArgumentErrorFault
    {
        public ArgumentErrorFault(string reason)
        {
            Reason = reason;
        }

        [DataMember]
        public string Reason { get; set; }
    }
}
