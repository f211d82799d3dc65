// Stand-in for the TwinCAT.Ads library's TcAdsClient: a connection to a Device of this process, not to an ADS router.
// Events are raised on thread-pool threads, whatever Synchronize says.
using System;
using System.Collections.Generic;
using System.Threading;

namespace TwinCAT.Ads
{
    public class TcAdsClient : IDisposable
    {
        private readonly Dictionary<int, string> variableHandles = new Dictionary<int, string>();
        private int lastVariableHandle;

        internal Device Device { get; private set; }

        public bool Synchronize { get; set; }
        /// <summary>
        /// This value is only stored and no call here waits on it, unlike the library's client,
        /// which gives up on a device reply after this many milliseconds.
        /// </summary>
        public int Timeout { get; set; } = 5000;
        public bool IsConnected { get; private set; }
        public bool IsLocal { get { return Device.NetId == Device.LocalNetId; } }
        public string ServerNetID { get { return Device.NetId; } }
        public int ServerPort { get { return Device.Port; } }

        public event AdsNotificationEventHandler AdsNotification;
        public event AdsNotificationErrorEventHandler AdsNotificationError;
        public event AdsStateChangedEventHandler AdsStateChanged;
        public event EventHandler AdsSymbolVersionChanged;
        public event AmsRouterNotificationEventHandler AmsRouterNotification;

        /// <summary>Connects to the device at netId and port; an empty netId is the local system.</summary>
        public void Connect(string netId, int port)
        {
            Device = Device.Get(netId, port);
            IsConnected = true;
            Device.Connect(this);
        }

        public void Dispose()
        {
            if (IsConnected)
            {
                IsConnected = false;
                Device.Disconnect(this);
            }
        }

        /// <summary>
        /// Any name is accepted and gets a handle, unlike the library, which fails for a symbol the
        /// device lacks. Here the name is first checked when Read looks it up, and a Write creates
        /// the symbol.
        /// </summary>
        public int CreateVariableHandle(string variableName)
        {
            lock (variableHandles)
            {
                variableHandles.Add(++lastVariableHandle, variableName);
                return lastVariableHandle;
            }
        }

        public void DeleteVariableHandle(int variableHandle)
        {
            lock (variableHandles)
            {
                variableHandles.Remove(variableHandle);
            }
        }

        private string VariableName(int variableHandle)
        {
            lock (variableHandles)
            {
                return variableHandles[variableHandle];
            }
        }

        public void Read(int variableHandle, AdsStream stream)
        {
            Fill(stream, 0, Device.ReadSymbol(VariableName(variableHandle), (int)stream.Length));
        }

        public void Read(int indexGroup, int indexOffset, AdsStream stream)
        {
            Read((uint)indexGroup, (uint)indexOffset, stream);
        }

        public void Read(long indexGroup, long indexOffset, AdsStream stream)
        {
            Fill(stream, 0, Device.Read(indexGroup, indexOffset, (int)stream.Length));
        }

        public void Write(int variableHandle, AdsStream stream)
        {
            Write(variableHandle, stream, 0, (int)stream.Length);
        }

        public void Write(int variableHandle, AdsStream stream, int offset, int length)
        {
            Device.WriteSymbol(VariableName(variableHandle), Slice(stream, offset, length));
        }

        public void Write(int indexGroup, int indexOffset)
        {
            Write((uint)indexGroup, (uint)indexOffset);
        }

        public void Write(long indexGroup, long indexOffset)
        {
            Device.Write(indexGroup, indexOffset, new byte[0]);
        }

        public void Write(int indexGroup, int indexOffset, AdsStream stream)
        {
            Write((uint)indexGroup, (uint)indexOffset, stream, 0, (int)stream.Length);
        }

        public void Write(long indexGroup, long indexOffset, AdsStream stream)
        {
            Write(indexGroup, indexOffset, stream, 0, (int)stream.Length);
        }

        public void Write(int indexGroup, int indexOffset, AdsStream stream, int offset, int length)
        {
            Write((uint)indexGroup, (uint)indexOffset, stream, offset, length);
        }

        public void Write(long indexGroup, long indexOffset, AdsStream stream, int offset, int length)
        {
            Device.Write(indexGroup, indexOffset, Slice(stream, offset, length));
        }

        public void ReadWrite(int indexGroup, int indexOffset, AdsStream rdDataStream, AdsStream wrDataStream)
        {
            ReadWrite((uint)indexGroup, (uint)indexOffset, rdDataStream, 0, (int)rdDataStream.Length, wrDataStream, 0, (int)wrDataStream.Length);
        }

        public void ReadWrite(long indexGroup, long indexOffset, AdsStream rdDataStream, AdsStream wrDataStream)
        {
            ReadWrite(indexGroup, indexOffset, rdDataStream, 0, (int)rdDataStream.Length, wrDataStream, 0, (int)wrDataStream.Length);
        }

        public void ReadWrite(int indexGroup, int indexOffset, AdsStream rdDataStream, int rdOffset, int rdLength,
            AdsStream wrDataStream, int wrOffset, int wrLength)
        {
            ReadWrite((uint)indexGroup, (uint)indexOffset, rdDataStream, rdOffset, rdLength, wrDataStream, wrOffset, wrLength);
        }

        /// <summary>Writes the write slice at the address, then reads the read slice from it.</summary>
        public void ReadWrite(long indexGroup, long indexOffset, AdsStream rdDataStream, int rdOffset, int rdLength,
            AdsStream wrDataStream, int wrOffset, int wrLength)
        {
            Device.Write(indexGroup, indexOffset, Slice(wrDataStream, wrOffset, wrLength));
            Fill(rdDataStream, rdOffset, Device.Read(indexGroup, indexOffset, rdLength));
        }

        public DeviceInfo ReadDeviceInfo()
        {
            // Every device gets the same fixed version, whereas the library reads the name and
            // version from the device.
            return new DeviceInfo { Name = Device.Name, Version = new AdsVersion { Version = 1, Revision = 0, Build = 1 } };
        }

        public StateInfo ReadState()
        {
            return Device.State;
        }

        public void WriteControl(StateInfo stateInfo)
        {
            Device.WriteControl(stateInfo);
        }

        public void WriteControl(StateInfo stateInfo, AdsStream dataStream, int offset, int length)
        {
            // Only the slice's bounds are checked and the data is then dropped, whereas the
            // library sends it to the device together with the state.
            Slice(dataStream, offset, length);
            Device.WriteControl(stateInfo);
        }

        public int AddDeviceNotification(string variableName, AdsStream dataStream, AdsTransMode transMode, int cycleTime, int maxDelay, object userData)
        {
            // maxDelay is ignored here, while the library passes it to the device.
            return Device.AddNotification(this, variableName, 0, 0, (int)dataStream.Length, transMode, cycleTime, userData);
        }

        public int AddDeviceNotification(int indexGroup, int indexOffset, AdsStream dataStream, AdsTransMode transMode, int cycleTime, int maxDelay, object userData)
        {
            return AddDeviceNotification((uint)indexGroup, (uint)indexOffset, dataStream, transMode, cycleTime, maxDelay, userData);
        }

        public int AddDeviceNotification(long indexGroup, long indexOffset, AdsStream dataStream, AdsTransMode transMode, int cycleTime, int maxDelay, object userData)
        {
            return Device.AddNotification(this, null, indexGroup, indexOffset, (int)dataStream.Length, transMode, cycleTime, userData);
        }

        public void DeleteDeviceNotification(int notificationHandle)
        {
            Device.DeleteNotification(this, notificationHandle);
        }

        private static byte[] Slice(AdsStream stream, int offset, int length)
        {
            byte[] data = new byte[length];
            Array.Copy(stream.ToArray(), offset, data, 0, length);
            return data;
        }

        private static void Fill(AdsStream stream, int offset, byte[] data)
        {
            stream.Position = offset;
            stream.Write(data, 0, data.Length);
            stream.Position = 0;
        }

        internal void OnAdsNotification(AdsNotificationEventArgs e) { Raise(() => AdsNotification?.Invoke(this, e)); }
        internal void OnAdsNotificationError(AdsNotificationErrorEventArgs e) { Raise(() => AdsNotificationError?.Invoke(this, e)); }
        internal void OnAdsStateChanged(AdsStateChangedEventArgs e) { Raise(() => AdsStateChanged?.Invoke(this, e)); }
        internal void OnAdsSymbolVersionChanged() { Raise(() => AdsSymbolVersionChanged?.Invoke(this, EventArgs.Empty)); }
        internal void OnAmsRouterNotification(AmsRouterNotificationEventArgs e) { Raise(() => AmsRouterNotification?.Invoke(this, e)); }

        private void Raise(Action raise)
        {
            ThreadPool.QueueUserWorkItem(state => { if (IsConnected) raise(); });
        }
    }
}
