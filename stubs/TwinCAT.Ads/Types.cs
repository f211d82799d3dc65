// Stand-in for the TwinCAT.Ads library: the device's state, its name and version, and the stream that carries ADS data.
using System.IO;

namespace TwinCAT.Ads
{
    public struct StateInfo
    {
        public AdsState AdsState { get; set; }
        public short DeviceState { get; set; }
    }

    public class DeviceInfo
    {
        public string Name { get; set; }
        public AdsVersion Version { get; set; }
    }

    public class AdsVersion
    {
        public int Version { get; set; }
        public int Revision { get; set; }
        public int Build { get; set; }
    }

    /// <summary>A MemoryStream over the given bytes, which it reads and writes in place; GetBuffer() gives them.</summary>
    public class AdsStream : MemoryStream
    {
        public AdsStream(byte[] buffer) : base(buffer, 0, buffer.Length, true, true)
        {
        }
    }
}
