using System.Runtime.Serialization;

namespace TwinCAT.Ads.Wcf
{
    /// <summary>
    /// The name and version of a device, as ReadDeviceInfo returns them.
    /// </summary>
    [DataContract]
    public class DeviceInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public AdsVersion Version { get; set; }
    }
}
