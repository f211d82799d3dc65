using System.Runtime.Serialization;

namespace TwinCAT.Ads.Wcf
{
    /// <summary>
    /// The ADS state and device state of a device, as ReadState returns them and WriteControl sets them.
    /// </summary>
    [DataContract]
    public class StateInfo
    {
        [DataMember]
        public AdsState AdsState { get; set; }

        [DataMember]
        public short DeviceState { get; set; }
    }
}
