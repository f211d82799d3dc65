// Stand-in for the device behind the TwinCAT.Ads library (an ADS router and its PLCs): one device for each
// AMS netId and port, in memory and shared by every TcAdsClient of the process. Its two public methods are the
// stand-in's own device-side controls, for tests and tries; the real library has neither.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TwinCAT.Ads
{
    public sealed class Device
    {
        internal const string LocalNetId = "127.0.0.1.1.1";

        private static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        private static readonly List<TcAdsClient> connected = new List<TcAdsClient>();

        // Each index group is a zero-filled byte area: a byte never written reads as zero.
        private readonly Dictionary<(long, long), byte> memory = new Dictionary<(long, long), byte>();
        private readonly Dictionary<string, byte[]> symbols = new Dictionary<string, byte[]>();
        private readonly List<Notification> notifications = new List<Notification>();
        private StateInfo state = new StateInfo { AdsState = AdsState.Run };
        private int lastNotificationHandle;

        private Device(string netId, int port)
        {
            NetId = netId;
            Port = port;
        }

        internal string NetId { get; }
        internal int Port { get; }
        internal string Name { get { return "ADS device " + NetId + ":" + Port; } }

        internal static Device Get(string netId, int port)
        {
            netId = String.IsNullOrEmpty(netId) ? LocalNetId : netId;
            lock (devices)
            {
                Device device;
                if (!devices.TryGetValue(netId + ":" + port, out device))
                {
                    devices.Add(netId + ":" + port, device = new Device(netId, port));
                }
                return device;
            }
        }

        /// <summary>Sets the local router's state: every connected client is told with AmsRouterNotification.</summary>
        public static void SetRouterState(AmsRouterState routerState)
        {
            foreach (TcAdsClient client in Clients(null))
            {
                client.OnAmsRouterNotification(new AmsRouterNotificationEventArgs(routerState));
            }
        }

        /// <summary>
        /// Loads a new program on the device at netId and port: its symbol version changes, which its clients are told
        /// with AdsSymbolVersionChanged, and each notification registered by name becomes invalid with AdsNotificationError.
        /// Its exception is a System.Exception: under Mono's WCF no subtype of it crosses the wire (known types of
        /// synchronous operations are not applied).
        /// </summary>
        public static void LoadProgram(string netId, int port)
        {
            Device device = Get(netId, port);
            List<Notification> invalid;
            lock (device)
            {
                invalid = device.notifications.FindAll(n => n.Symbol != null);
                invalid.ForEach(device.Remove);
            }
            foreach (TcAdsClient client in Clients(device))
            {
                client.OnAdsSymbolVersionChanged();
            }
            foreach (Notification n in invalid)
            {
                n.Client.OnAdsNotificationError(new AdsNotificationErrorEventArgs(new Exception(
                    "Notification handle " + n.Handle + " is invalid (" + AdsErrorCode.DeviceNotifyHandleInvalid + "): a new program was loaded")));
            }
        }

        private static List<TcAdsClient> Clients(Device device)
        {
            lock (connected)
            {
                return connected.FindAll(c => device == null || c.Device == device);
            }
        }

        internal void Connect(TcAdsClient client)
        {
            lock (connected)
            {
                connected.Add(client);
            }
        }

        internal void Disconnect(TcAdsClient client)
        {
            lock (connected)
            {
                connected.Remove(client);
            }
            lock (this)
            {
                notifications.FindAll(n => n.Client == client).ForEach(Remove);
            }
        }

        internal byte[] Read(long indexGroup, long indexOffset, int length)
        {
            lock (this)
            {
                byte[] data = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    memory.TryGetValue((indexGroup, indexOffset + i), out data[i]);
                }
                return data;
            }
        }

        internal void Write(long indexGroup, long indexOffset, byte[] data)
        {
            lock (this)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    memory[(indexGroup, indexOffset + i)] = data[i];
                }
                NotifyChanges();
            }
        }

        internal byte[] ReadSymbol(string name, int length)
        {
            lock (this)
            {
                byte[] value;
                if (!symbols.TryGetValue(name, out value))
                {
                    throw new AdsErrorException("Symbol " + name + " not found", AdsErrorCode.DeviceSymbolNotFound);
                }
                if (length > value.Length)
                {
                    throw new AdsErrorException("Symbol " + name + " holds " + value.Length + " bytes, not " + length, AdsErrorCode.DeviceInvalidSize);
                }
                return value.Take(length).ToArray();
            }
        }

        internal void WriteSymbol(string name, byte[] data)
        {
            lock (this)
            {
                symbols[name] = data;
                NotifyChanges();
            }
        }

        internal StateInfo State
        {
            get { lock (this) { return state; } }
        }

        internal void WriteControl(StateInfo stateInfo)
        {
            lock (this)
            {
                state = stateInfo;
            }
            foreach (TcAdsClient client in Clients(this))
            {
                client.OnAdsStateChanged(new AdsStateChangedEventArgs(stateInfo));
            }
        }

        /// <summary>
        /// Registers a notification of length bytes, by symbol name or else by address. The client is told at once,
        /// then for the OnChange modes each time a write changes the watched bytes, and for the Cyclic modes every cycle time.
        /// </summary>
        internal int AddNotification(TcAdsClient client, string symbol, long indexGroup, long indexOffset, int length,
            AdsTransMode transMode, int cycleTime, object userData)
        {
            lock (this)
            {
                Notification n = new Notification
                {
                    Client = client, Handle = ++lastNotificationHandle, Symbol = symbol, IndexGroup = indexGroup,
                    IndexOffset = indexOffset, Length = length, TransMode = transMode, UserData = userData
                };
                n.Data = symbol != null ? ReadSymbol(symbol, length) : Read(indexGroup, indexOffset, length);
                notifications.Add(n);
                n.Raise(n.Data);
                if (transMode == AdsTransMode.Cyclic || transMode == AdsTransMode.ClientCycle || transMode == AdsTransMode.CyclicInContext)
                {
                    n.Timer = new Timer(s => n.Raise(Watched(n)), null, cycleTime, cycleTime);
                }
                return n.Handle;
            }
        }

        internal void DeleteNotification(TcAdsClient client, int handle)
        {
            lock (this)
            {
                Notification n = notifications.Find(x => x.Client == client && x.Handle == handle);
                if (n == null)
                {
                    throw new AdsErrorException("Notification handle " + handle + " is invalid", AdsErrorCode.DeviceNotifyHandleInvalid);
                }
                Remove(n);
            }
        }

        private void Remove(Notification n)
        {
            notifications.Remove(n);
            n.Timer?.Dispose();
        }

        /// <summary>The watched bytes as they are now; a symbol's bytes that it no longer holds read as zero.</summary>
        private byte[] Watched(Notification n)
        {
            lock (this)
            {
                if (n.Symbol == null)
                {
                    return Read(n.IndexGroup, n.IndexOffset, n.Length);
                }
                byte[] data = new byte[n.Length];
                Array.Copy(symbols[n.Symbol], data, Math.Min(n.Length, symbols[n.Symbol].Length));
                return data;
            }
        }

        private void NotifyChanges()
        {
            foreach (Notification n in notifications)
            {
                if (n.TransMode == AdsTransMode.OnChange || n.TransMode == AdsTransMode.ClientOnChange || n.TransMode == AdsTransMode.OnChangeInContext)
                {
                    byte[] data = Watched(n);
                    if (!data.SequenceEqual(n.Data))
                    {
                        n.Data = data;
                        n.Raise(data);
                    }
                }
            }
        }

        private sealed class Notification
        {
            internal TcAdsClient Client;
            internal int Handle;
            internal string Symbol;
            internal long IndexGroup;
            internal long IndexOffset;
            internal int Length;
            internal AdsTransMode TransMode;
            internal object UserData;
            internal byte[] Data;
            internal Timer Timer;

            internal void Raise(byte[] data)
            {
                Client.OnAdsNotification(new AdsNotificationEventArgs
                {
                    DataStream = new AdsStream(data), Length = Length, Offset = 0, NotificationHandle = Handle,
                    TimeStamp = DateTime.UtcNow.ToFileTimeUtc(), UserData = UserData
                });
            }
        }
    }
}
