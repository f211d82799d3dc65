using System.Runtime.Serialization;

namespace TwinCAT.Ads.Wcf.ErrorFaults
{
    /// <summary>
    /// Fault detail for a call that needs the session's ADS client for a device when none is connected.
    /// </summary>
    [DataContract]
    public class AdsNotificationClientNotFoundErrorFault
    {
        public AdsNotificationClientNotFoundErrorFault(string reason)
        {
            Reason = reason;
        }

        [DataMember]
        public string Reason { get; set; }
    }
}
