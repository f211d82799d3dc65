/*
 * Exposes TwinCAT ADS operations as a WCF service. Read, write, read-write, state and device-info
 * calls each open a new TcAdsClient to the given NetID and port, run one request, and dispose the
 * client. Notification subscriptions instead go through a per-session list of connected
 * TcAdsClient objects, looked up by NetID and port, whose events are forwarded to the caller
 * through the duplex callback channel captured in the constructor. A background heartbeat pings
 * that channel every five seconds, and any failed callback aborts the session's instance context.
 * The class also registers itself as error handler on every channel dispatcher, turning argument
 * and ADS exceptions into typed fault messages.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Threading; 

using TwinCAT.Ads;
using TwinCAT.Ads.Wcf.BehaviorAttributes;
using TwinCAT.Ads.Wcf.ErrorFaults;

namespace TwinCAT.Ads.Wcf
{
    /// <summary>
    /// WCF creates one instance per client session, and calls on that instance may run on several
    /// threads at once, so the shared client list is guarded by locks. The callback behavior
    /// likewise lets callbacks overlap and does not post them to a synchronization context.
    /// </summary>
    [ServiceBehavior(Namespace = "http://privalix.com/TwinCAT/Ads/Wcf/TcAdsService",
                     InstanceContextMode = InstanceContextMode.PerSession,
                     ConcurrencyMode = ConcurrencyMode.Multiple,
                     UseSynchronizationContext = false)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.NotAllowed)]
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    [SilverlightFaultBehavior()]
    public class TcAdsService : 
        ITcAdsServiceDuplex,
        ITcAdsServiceSimplex, 
        IErrorHandler, 
        IServiceBehavior,   
        IDisposable
    {
        #region Members

        /// <summary>
        /// Delay in milliseconds between two heartbeat callbacks sent to a duplex client, so a
        /// heartbeat goes out roughly every 5 seconds plus the time the callback itself takes.
        /// </summary>
        private const Int32 CLIENT_HEARTBEAT_INTERVAL = 5000;
        /// <summary>
        /// Connected TcAdsClient objects reused across this session's notification, delete and
        /// timeout calls, searched by NetID and port. Every access happens under a lock on the list
        /// itself. Entries are removed only by Dispose, which clears the whole list.
        /// </summary>
        private List<TcAdsClient> adsClientCache = new List<TcAdsClient>();

        /// <summary>
        /// disposed marks a finished Dispose; disposing is true only while one is running, so a
        /// nested call made during teardown returns at once.
        /// </summary>
        private bool disposed = false;
        private bool disposing = false;

        /// <summary>
        /// Set only when the session arrived on the duplex contract and stays null for simplex
        /// sessions; the event handlers, heartbeat and Dispose all check it before use.
        /// </summary>
        private OperationContext sessionOperationContext;
        /// <summary>
        /// Proxy for calling back into the duplex client; when it is null the event handlers
        /// forward nothing.
        /// </summary>
        private ITcAdsServiceCallbacks sessionCallbackChannel;

        #endregion

        #region Construction

        /// <summary>
        /// Runs when WCF creates the per-session instance, while OperationContext.Current still
        /// describes the call that opened the session. Only for the duplex contract does it keep
        /// that context and its callback channel and start the heartbeat; a simplex session gets
        /// neither.
        /// </summary>
        public TcAdsService()
        {
            // Check the current context
            if (OperationContext.Current != null && OperationContext.Current.EndpointDispatcher.ContractName.Equals("ITcAdsServiceDuplex"))
            {
                // Kept in fields so the heartbeat and event handlers, which run outside any
                // service call, can still reach this session's callback channel and instance
                // context.
                sessionOperationContext = OperationContext.Current;
                sessionCallbackChannel = sessionOperationContext.GetCallbackChannel<ITcAdsServiceCallbacks>();
                // The first heartbeat is queued on the thread pool so the constructor returns
                // without waiting for a callback round trip.
                ThreadPool.QueueUserWorkItem(new WaitCallback(ClientHeartBeatLoop));
            }
        }

        /// <summary>
        /// Sends one heartbeat, sleeps for CLIENT_HEARTBEAT_INTERVAL on the pool thread, then
        /// queues itself again, so the loop lasts as long as every callback succeeds. The first
        /// exception from the callback or the requeue ends it, because the catch does not queue
        /// another round.
        /// </summary>
        private void ClientHeartBeatLoop(object userState)
        {
            try
            {
                // Throws once the client is unreachable or the channel has faulted, which drops
                // into the catch below.
                sessionCallbackChannel.HeartBeat();
                Thread.Sleep(CLIENT_HEARTBEAT_INTERVAL);
                // Requeues rather than looping in place, so each round runs as a separate work
                // item.
                ThreadPool.QueueUserWorkItem(new WaitCallback(ClientHeartBeatLoop));
            }
            catch 
            {
                // Aborting the instance context ends this session; sessionOperationContext is only
                // null for simplex sessions, which never start this loop.
                if (sessionOperationContext != null)
                {
                    sessionOperationContext.InstanceContext.Abort();
                }
            }
        }

        #endregion

        #region Methods (private)

        /// <summary>
        /// Linear search of the cache; every caller holds the cache lock while calling it. A
        /// non-empty netId must equal ServerNetID and port must equal ServerPort. When netId equals
        /// String.Empty, port is ignored and the first connected client whose IsLocal is true is
        /// returned, so port 851 with that netId can return a local client opened on another port.
        /// Clients no longer connected are skipped but left in the list.
        /// </summary>
        private Boolean TryGetAdsNotificationClient(string netId, int port, out TcAdsClient adsClient)
        {
            for (Int32 i = 0; i < adsClientCache.Count; i++)
            {
                TcAdsClient tmpAdsClient = adsClientCache[i];
                // Evaluated for each entry; with an empty cache the loop body never runs and the
                // method returns false straight away.
                if (netId.Equals(String.Empty))
                {
                    if (tmpAdsClient.IsConnected && tmpAdsClient.IsLocal)
                    {
                        adsClient = tmpAdsClient;
                        return true;
                    }
                }
                else
                {
                    // Both NetID and port must match, so one session can hold separate clients for
                    // two ports on the same device.
                    if (tmpAdsClient.IsConnected && tmpAdsClient.ServerNetID.Equals(netId) && tmpAdsClient.ServerPort == port)
                    {
                        adsClient = tmpAdsClient;
                        return true;
                    }
                }
            }

            // The out parameter must be assigned on the miss path; callers test the return value
            // before touching it.
            adsClient = null;
            return false;
        }

        /// <summary>
        /// Only the first call does any work, since the flags make repeated or re-entrant calls
        /// return immediately. With dispose true it disposes and clears every cached client under
        /// the cache lock, then aborts the session channel if one was captured; with false only the
        /// flags change.
        /// </summary>
        protected virtual void Dispose(bool dispose)
        {
            if (!disposed && !disposing)
            {
                disposing = true;

                if (dispose)
                {
                    // Holding the lock keeps Subscribe, AddDeviceNotification and timeout calls
                    // from adding or using a client while the list is being emptied.
                    lock (adsClientCache)
                    {
                        foreach (TcAdsClient adsClient in adsClientCache)
                        {
                            adsClient.Dispose();
                        }

                        // After the clear, later lookups miss, so a Subscribe call made after
                        // Dispose would create and cache a new client.
                        adsClientCache.Clear();
                    }

                    // Abort closes the channel without a closing handshake, so teardown does not
                    // wait on a client that may already be gone.
                    if (sessionOperationContext != null && sessionOperationContext.Channel != null)
                    {
                        sessionOperationContext.Channel.Abort();
                    }
                }

                // Set only after teardown finishes; disposing goes back to false so the state
                // reads as plainly disposed.
                disposed = true;
                disposing = false;
            }
        }

        #endregion

        #region Methods (public): ITcAdsServiceDuplex
        /// <summary>
        /// Finds or creates this session's client for netId and port and attaches the
        /// AdsNotification handler to it. A new client is added to the list before Connect runs.
        /// The other four Subscribe methods follow the same steps for their own event.
        /// </summary>
        public void SubscribeAdsNotificationEvent(string netId, int port)
        {
            TcAdsClient adsClient = null;
            // The whole find-or-create step runs under one lock, so two concurrent subscribes for
            // the same NetID and port cannot both miss the lookup and create duplicate clients.
            lock (adsClientCache)
            {
                if (!TryGetAdsNotificationClient(netId, port, out adsClient))
                {
                    adsClient = new TcAdsClient();
                    adsClient.Synchronize = false;
                    adsClientCache.Add(adsClient);
                    adsClient.Connect(netId, port);
                }

                // Removing before adding leaves exactly one copy of the handler on the client, so
                // calling subscribe repeatedly does not make each notification go out more than
                // once.
                adsClient.AdsNotification -= new AdsNotificationEventHandler(AdsNotification);
                adsClient.AdsNotification += new AdsNotificationEventHandler(AdsNotification);
            }
        }

        /// <summary>
        /// Same find-or-create step as SubscribeAdsNotificationEvent, then attaches
        /// AdsNotificationError once.
        /// </summary>
        public void SubscribeAdsNotificationErrorEvent(string netId, int port)
        {
            TcAdsClient adsClient = null;
            lock (adsClientCache)
            {
                if (!TryGetAdsNotificationClient(netId, port, out adsClient))
                {
                    adsClient = new TcAdsClient();
                    adsClient.Synchronize = false;
                    adsClientCache.Add(adsClient);
                    adsClient.Connect(netId, port);
                }

                adsClient.AdsNotificationError -= new AdsNotificationErrorEventHandler(AdsNotificationError);
                adsClient.AdsNotificationError += new AdsNotificationErrorEventHandler(AdsNotificationError);
            }
        }

        /// <summary>
        /// Same find-or-create step, then attaches AdsStateChanged once.
        /// </summary>
        public void SubscribeAdsStateChangedEvent(string netId, int port)
        {
            TcAdsClient adsClient = null;
            lock (adsClientCache)
            {
                if (!TryGetAdsNotificationClient(netId, port, out adsClient))
                {
                    adsClient = new TcAdsClient();
                    adsClient.Synchronize = false;
                    adsClientCache.Add(adsClient);
                    adsClient.Connect(netId, port);
                }

                adsClient.AdsStateChanged -= new AdsStateChangedEventHandler(AdsStateChanged);
                adsClient.AdsStateChanged += new AdsStateChangedEventHandler(AdsStateChanged);
            }
        }

        /// <summary>
        /// Same find-or-create step, then attaches AdsSymbolVersionChanged once.
        /// </summary>
        public void SubscribeAdsSymbolVersionChangedEvent(string netId, int port)
        {
            TcAdsClient adsClient = null;
            lock (adsClientCache)
            {
                if (!TryGetAdsNotificationClient(netId, port, out adsClient))
                {
                    adsClient = new TcAdsClient();
                    adsClient.Synchronize = false;
                    adsClientCache.Add(adsClient);
                    adsClient.Connect(netId, port);
                }

                adsClient.AdsSymbolVersionChanged -= new EventHandler(AdsSymbolVersionChanged);
                adsClient.AdsSymbolVersionChanged += new EventHandler(AdsSymbolVersionChanged);
            }
        }

        /// <summary>
        /// Same find-or-create step, then attaches AmsRouterNotification once.
        /// </summary>
        public void SubscribeAmsRouterNotificationEvent(string netId, int port)
        {
            TcAdsClient adsClient = null;
            lock (adsClientCache)
            {
                if (!TryGetAdsNotificationClient(netId, port, out adsClient))
                {
                    adsClient = new TcAdsClient();
                    adsClient.Synchronize = false;
                    adsClientCache.Add(adsClient);
                    adsClient.Connect(netId, port);
                }

                adsClient.AmsRouterNotification -= new AmsRouterNotificationEventHandler(AmsRouterNotification);
                adsClient.AmsRouterNotification += new AmsRouterNotificationEventHandler(AmsRouterNotification);
            }
        }

        /// <summary>
        /// Registers a notification for a named symbol on this session's client for netId and port
        /// and returns the library's handle, which DeleteDeviceNotification later takes. Each
        /// registration gets its own buffer of length bytes. Data reaches the caller only if
        /// SubscribeAdsNotificationEvent has attached the forwarding handler to that same client.
        /// </summary>
        public int AddDeviceNotification(string netId, int port, string variableName, int length, AdsTransMode transMode, int cycleTime, int maxDelay, object userData)
        {
            // A zero-length buffer would carry no data, so it is refused before any lookup or
            // connection.
            if (length == 0)
            {
                string errorReason = "Argument \"length\" can't be zero";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            if (variableName == null || variableName.Equals(String.Empty))
            {
                string errorReason = "Argument \"variableName\" can't be null or empty.";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            // -1 is only a starting value: it is overwritten inside the lock, or an exception
            // leaves the method first.
            int notificationHandle = -1;
            TcAdsClient adsClient = null;

            lock (adsClientCache)
            {
                if (!TryGetAdsNotificationClient(netId, port, out adsClient))
                {
                    // Should never happen, because the AdsNotificationClient
                    // should have been already created by calling the "SubscribeAdsNotificationEvent(string netId, int port)".
                    // Just to be sure..
                    adsClient = new TcAdsClient();
                    adsClient.Synchronize = false;
                    adsClientCache.Add(adsClient);
                    adsClient.Connect(netId, port);
                }

                // Runs under the cache lock, so the registration cannot overlap Dispose disposing
                // this client.
                notificationHandle = adsClient.AddDeviceNotification(variableName, new AdsStream(new byte[length]), transMode, cycleTime, maxDelay, userData);
            }

            return notificationHandle;            
        }

        /// <summary>
        /// Same as the symbol overload, but the data is addressed by an int index group and offset,
        /// so no name check is needed.
        /// </summary>
        public int AddDeviceNotification(string netId, int port, int indexGroup, int indexOffset, int length, AdsTransMode transMode, int cycleTime, int maxDelay, object userData)
        {
            if (length == 0)
            {
                string errorReason = "Argument \"length\" can't be zero";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            int notificationHandle = -1;
            TcAdsClient adsClient = null;
            
            lock (adsClientCache)
            {
                if (!TryGetAdsNotificationClient(netId, port, out adsClient))
                {
                    // Should never happen, because the AdsNotificationClient
                    // should have been already created by calling the "SubscribeAdsNotificationEvent(string netId, int port)".
                    // Just to be sure..
                    adsClient = new TcAdsClient();
                    adsClient.Synchronize = false;
                    adsClientCache.Add(adsClient);
                    adsClient.Connect(netId, port);
                }

                // length sizes the buffer the library is given for this notification's data; e.g.
                // length 2 gives a two-byte buffer.
                notificationHandle = adsClient.AddDeviceNotification(indexGroup, indexOffset, new AdsStream(new byte[length]), transMode, cycleTime, maxDelay, userData);         
            }

            return notificationHandle;
        }

        /// <summary>
        /// Same as the int overload with long index group and offset values.
        /// </summary>
        public int AddDeviceNotification(string netId, int port, long indexGroup, long indexOffset, int length, AdsTransMode transMode, int cycleTime, int maxDelay, object userData)
        {
            if (length == 0)
            {
                string errorReason = "Argument \"length\" can't be zero";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            int notificationHandle = -1;
            TcAdsClient adsClient = null;
            lock (adsClientCache)
            {
                if (!TryGetAdsNotificationClient(netId, port, out adsClient))
                {
                    // Should never happen, because the AdsNotificationClient
                    // should have been already created by calling the "SubscribeAdsNotificationEvent(string netId, int port)".
                    // Just to be sure..
                    adsClient = new TcAdsClient();
                    adsClient.Synchronize = false;
                    adsClientCache.Add(adsClient);
                    adsClient.Connect(netId, port);
                }

                notificationHandle = adsClient.AddDeviceNotification(indexGroup, indexOffset, new AdsStream(new byte[length]), transMode, cycleTime, maxDelay, userData);               
            }

            return notificationHandle;
        }

        /// <summary>
        /// Releases a handle returned by AddDeviceNotification on the matching cached client. When
        /// no connected client matches, it returns without error, so a delete after the client has
        /// dropped its connection is silent.
        /// </summary>
        public void DeleteDeviceNotification(string netId, int port, int notificationHandle)
        {
            TcAdsClient adsClient = null;
            lock (adsClientCache)
            {
                if (!TryGetAdsNotificationClient(netId, port, out adsClient))
                {
                    return; // No references..
                }

                // The handle is only valid on the client that created it, which is why the lookup
                // must use the same NetID and port as the add.
                adsClient.DeleteDeviceNotification(notificationHandle);
            }
        }

        /// <summary>
        /// Reads Timeout from the cached notification client only; the per-call clients used by
        /// Read and Write are not affected. It faults when no connected client for netId and port
        /// has been created by an earlier Subscribe or AddDeviceNotification call.
        /// </summary>
        public Int32 GetTimeout(string netId, int port)
        {
            Int32 timeOut = 0;
            TcAdsClient adsClient = null;
            lock (adsClientCache)
            {
                // Unlike DeleteDeviceNotification, a miss here is reported to the caller rather
                // than ignored.
                if (!TryGetAdsNotificationClient(netId, port, out adsClient))
                {
                    string errorReason = "No connected TcAdsClient for AdsNotification handling was found!";
                    throw new FaultException<AdsNotificationClientNotFoundErrorFault>(new AdsNotificationClientNotFoundErrorFault(errorReason), errorReason, new FaultCode("AdsNotificationClientNotFoundErrorFault"));
                }

                timeOut = adsClient.Timeout;
            }

            return timeOut;            
        }

        /// <summary>
        /// Sets Timeout on the cached notification client for netId and port. Negative values are
        /// refused, while zero passes the check. The value stays on that client for its later
        /// notification calls and does not reach the per-call Read and Write clients.
        /// </summary>
        public void SetTimeout(string netId, int port, Int32 value)
        {
            if (value < 0)
            {
                string errorReason = "Argument \"value\" can't less than zero";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = null;
            lock (adsClientCache)
            {
                if (!TryGetAdsNotificationClient(netId, port, out adsClient))
                {
                    string errorReason = "No connected TcAdsClient for AdsNotification handling was found!";
                    throw new FaultException<AdsNotificationClientNotFoundErrorFault>(new AdsNotificationClientNotFoundErrorFault(errorReason), errorReason, new FaultCode("AdsNotificationClientNotFoundErrorFault"));
                }

                // Set under the lock so it cannot race with Dispose disposing the same client.
                adsClient.Timeout = value;
            }
        }
        #endregion

        #region Methods (public): ITcAdsService

		/// <summary>
		/// Opens a fresh client, resolves variableName to a handle, reads length bytes into a new
		/// array and returns that array. The handle is freed in the inner finally even if the read
		/// throws, and the client is disposed in the outer one, so nothing outlives the call.
		/// Library exceptions propagate to ProvideFault.
		/// </summary>
		public byte[] Read(string netId, int port, string variableName, int length)
        {
            // Checked before any connection is opened, so a bad request costs no ADS traffic.
            if (length <= 0)
            {
                string errorReason = "Argument \"length\" can't be less or equal than zero";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            if (variableName == null || variableName.Equals(String.Empty))
            {
                string errorReason = "Argument \"variableName\" can't be null or empty";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                // The name is resolved on the device; an unknown symbol throws here, before the
                // read buffer is even allocated.
                int variableHandle = adsClient.CreateVariableHandle(variableName);
                // The buffer size decides how many bytes are requested, e.g. length 4 reads four
                // bytes from the symbol.
                byte[] readBuffer = new byte[length];
                try
                {
                    adsClient.Read(variableHandle, new AdsStream(readBuffer));
                }
                finally
                {
                    // The inner finally runs before the outer one, so the handle is released while
                    // the client is still connected.
                    adsClient.DeleteVariableHandle(variableHandle);
                }

                // The array filled through the AdsStream is returned directly, with no extra copy.
                return readBuffer;
            }
            finally
            {
                // Runs on every path, including a failed Connect, so each call's client is always
                // disposed.
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Same per-call pattern without a handle: the read goes straight to the int index group
        /// and offset.
        /// </summary>
        public byte[] Read(string netId, int port, int indexGroup, int indexOffset, int length)
        {
            if (length <= 0)
            {
                string errorReason = "Argument \"length\" can't be less or equal than zero";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);
                byte[] readBuffer = new byte[length];
                adsClient.Read(indexGroup, indexOffset, new AdsStream(readBuffer));

                return readBuffer;
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Same as the int overload with long index values.
        /// </summary>
        public byte[] Read(string netId, int port, long indexGroup, long indexOffset, int length)
        {
            if (length <= 0)
            {
                string errorReason = "Argument \"length\" can't be less or equal than zero";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);
                byte[] readBuffer = new byte[length];
                adsClient.Read(indexGroup, indexOffset, new AdsStream(readBuffer));

                return readBuffer;
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Reads device info on a fresh client and copies it field by field into the service's own
        /// DeviceInfo and AdsVersion types, which are what this method returns instead of the
        /// library type.
        /// </summary>
        public DeviceInfo ReadDeviceInfo(string netId, int port)
        {
            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                DeviceInfo deviceInfo = new DeviceInfo();
                TwinCAT.Ads.DeviceInfo tcAdsDeviceInfo = adsClient.ReadDeviceInfo();
                AdsVersion tcAdsVersion = new AdsVersion();
                tcAdsVersion.Build = tcAdsDeviceInfo.Version.Build;
                tcAdsVersion.Revision = tcAdsDeviceInfo.Version.Revision;
                tcAdsVersion.Version = tcAdsDeviceInfo.Version.Version;

                deviceInfo.Name = tcAdsDeviceInfo.Name;
                deviceInfo.Version = tcAdsVersion;

                return deviceInfo;
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Reads the ADS and device state on a fresh client and copies both into the service's
        /// StateInfo type.
        /// </summary>
        public StateInfo ReadState(string netId, int port)
        {
            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                StateInfo stateInfo = new StateInfo();
                TwinCAT.Ads.StateInfo tcAdsState = adsClient.ReadState();
                stateInfo.AdsState = tcAdsState.AdsState;
                stateInfo.DeviceState = tcAdsState.DeviceState;

                return stateInfo;
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Sends all of wrbuffer and reads rdLength bytes back in one request on a fresh client;
        /// the returned array is allocated as exactly rdLength bytes, e.g. rdLength 8 gives an
        /// 8-byte array.
        /// </summary>
        public byte[] ReadWrite(string netId, int port, int indexGroup, int indexOffset, int rdLength, byte[] wrbuffer)
        {
            if (rdLength <= 0)
            {
                string errorReason = "Argument \"rdLength\" can't be less or equal than zero";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));  
            }

            // Refused up front because the whole array is wrapped and sent; an empty array passes
            // this check.
            if (wrbuffer == null)
            {
                string errorReason = "Argument \"wrbuffer\" can't be null.";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                byte[] rdbuffer = new byte[rdLength];
                adsClient.ReadWrite(indexGroup, indexOffset, new AdsStream(rdbuffer), new AdsStream(wrbuffer));

                return rdbuffer;
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Same as the int overload with long index values.
        /// </summary>
        public byte[] ReadWrite(string netId, int port, long indexGroup, long indexOffset, int rdLength, byte[] wrbuffer)
        {
            if (rdLength <= 0)
            {
                string errorReason = "Argument \"rdLength\" can't be less or equal than zero";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            if (wrbuffer == null)
            {
                string errorReason = "Argument \"wrbuffer\" can't be null.";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                byte[] rdbuffer = new byte[rdLength];
                adsClient.ReadWrite(indexGroup, indexOffset, new AdsStream(rdbuffer), new AdsStream(wrbuffer));

                return rdbuffer;
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Reads into the whole of rdbuffer (offset 0, rdLength bytes) but sends only wrLength
        /// bytes of wrbuffer starting at wrOffset. Both values are passed to the library as given.
        /// </summary>
        public byte[] ReadWrite(string netId, int port, int indexGroup, int indexOffset, int rdLength, byte[] wrbuffer, int wrOffset, int wrLength)
        {
            if (rdLength <= 0)
            {
                string errorReason = "Argument \"rdLength\" can't be less or equal than zero";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            if (wrbuffer == null)
            {
                string errorReason = "Argument \"wrbuffer\" can't be null.";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                byte[] rdbuffer = new byte[rdLength];
                adsClient.ReadWrite(indexGroup, indexOffset, new AdsStream(rdbuffer), 0, rdLength, new AdsStream(wrbuffer), wrOffset, wrLength);

                return rdbuffer;
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Same as the int overload with long index values.
        /// </summary>
        public byte[] ReadWrite(string netId, int port, long indexGroup, long indexOffset, int rdLength, byte[] wrbuffer, int wrOffset, int wrLength)
        {
            if (rdLength <= 0)
            {
                string errorReason = "Argument \"rdLength\" can't be less or equal than zero";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            if (wrbuffer == null)
            {
                string errorReason = "Argument \"wrbuffer\" can't be null.";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                byte[] rdbuffer = new byte[rdLength];
                adsClient.ReadWrite(indexGroup, indexOffset, new AdsStream(rdbuffer), 0, rdLength, new AdsStream(wrbuffer), wrOffset, wrLength);

                return rdbuffer;
            }
            finally
            {
                adsClient.Dispose();
            }
        }

		/// <summary>
		/// Resolves the name to a handle, writes the whole buffer, then frees the handle in the
		/// inner finally while the client is still connected.
		/// </summary>
		public void Write(string netId, int port, string variableName, byte[] buffer)
        {
            if (buffer == null)
            {
                string errorReason = "Argument \"buffer\" can't be null";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            if (variableName == null || variableName.Equals(String.Empty))
            {
                string errorReason = "Argument \"variableName\" can't be null or empty";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            // Create a new TcAdsClient instance 
            // This is required because this service is instanced as "PerSession", 
            // but the clientside of the connection is not really connection oriented.
            // So we use a instance of TcAdsClient for each service call.
            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                int variableHandle = adsClient.CreateVariableHandle(variableName);
                try
                {
                    adsClient.Write(variableHandle, new AdsStream(buffer));
                }
                finally
                {
                    adsClient.DeleteVariableHandle(variableHandle);
                }
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Writes the whole buffer to the int index group and offset on a fresh client.
        /// </summary>
        public void Write(string netId, int port, int indexGroup, int indexOffset, byte[] buffer)
        {
            if (buffer == null)
            {
                string errorReason = "Argument \"buffer\" can't be null";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                adsClient.Write(indexGroup, indexOffset, new AdsStream(buffer));
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Same as the int overload with long index values.
        /// </summary>
        public void Write(string netId, int port, long indexGroup, long indexOffset, byte[] buffer)
        {
            if (buffer == null)
            {
                string errorReason = "Argument \"buffer\" can't be null";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                adsClient.Write(indexGroup, indexOffset, new AdsStream(buffer));
            }
            finally
            {
                adsClient.Dispose();
            }
        }

		/// <summary>
		/// Like the whole-buffer symbol write, but offset and length select the part of buffer that
		/// is written; they are not checked here and go to the library as given.
		/// </summary>
		public void Write(string netId, int port, string variableName, byte[] buffer, int offset, int length)
        {
            if (buffer == null)
            {
                string errorReason = "Argument \"buffer\" can't be null";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            if (variableName == null || variableName.Equals(String.Empty))
            {
                string errorReason = "Argument \"variableName\" can't be null or empty";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                int variableHandle = adsClient.CreateVariableHandle(variableName);
                try
                {
                    adsClient.Write(variableHandle, new AdsStream(buffer), offset, length);
                }
                finally
                {
                    adsClient.DeleteVariableHandle(variableHandle);
                }
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Writes the offset and length section of buffer to the int index group and offset on a
        /// fresh client.
        /// </summary>
        public void Write(string netId, int port, int indexGroup, int indexOffset, byte[] buffer, int offset, int length)
        {
            if (buffer == null)
            {
                string errorReason = "Argument \"buffer\" can't be null";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                adsClient.Write(indexGroup, indexOffset, new AdsStream(buffer), offset, length);
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Same as the int overload with long index values.
        /// </summary>
        public void Write(string netId, int port, long indexGroup, long indexOffset, byte[] buffer, int offset, int length)
        {
            if (buffer == null)
            {
                string errorReason = "Argument \"buffer\" can't be null";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                adsClient.Write(indexGroup, indexOffset, new AdsStream(buffer), offset, length);
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Sends a write to the int index group and offset that carries no data at all, so no
        /// buffer check is needed.
        /// </summary>
        public void Write(string netId, int port, int indexGroup, int indexOffset)
        {
            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                adsClient.Write(indexGroup, indexOffset);
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Same data-less write with long index values.
        /// </summary>
        public void Write(string netId, int port, long indexGroup, long indexOffset)
        {
            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                adsClient.Write(indexGroup, indexOffset);
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Copies the service's StateInfo into the library's StateInfo and sends it as a control
        /// request on a fresh client.
        /// </summary>
        public void WriteControl(string netId, int port, StateInfo stateInfo)
        {
            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                TwinCAT.Ads.StateInfo tcAdsStateInfo = new TwinCAT.Ads.StateInfo();
                tcAdsStateInfo.AdsState = stateInfo.AdsState;
                tcAdsStateInfo.DeviceState = stateInfo.DeviceState;

                adsClient.WriteControl(tcAdsStateInfo);
            }
            finally
            {
                adsClient.Dispose();
            }
        }

        /// <summary>
        /// Same control request, with length bytes of buffer starting at offset sent along with the
        /// state.
        /// </summary>
        public void WriteControl(string netId, int port, StateInfo stateInfo, byte[] buffer, int offset, int length)
        {
            if (buffer == null)
            {
                string errorReason = "Argument \"buffer\" can't be null";
                throw new FaultException<ArgumentErrorFault>(new ArgumentErrorFault(errorReason), errorReason, new FaultCode("ArgumentErrorFault"));
            }

            TcAdsClient adsClient = new TcAdsClient();
            try
            {
                adsClient.Connect(netId, port);

                TwinCAT.Ads.StateInfo tcAdsStateInfo = new TwinCAT.Ads.StateInfo();
                tcAdsStateInfo.AdsState = stateInfo.AdsState;
                tcAdsStateInfo.DeviceState = stateInfo.DeviceState;

                adsClient.WriteControl(tcAdsStateInfo, new AdsStream(buffer), offset, length);
            }
            finally
            {
                adsClient.Dispose();
            }
        }


        #endregion

        #region Eventhandler
        /// <summary>
        /// Raised by a cached client the subscribe call attached it to, so the sender is a
        /// TcAdsClient. Its server NetID and port tell the caller which connection fired. Any
        /// failure to call back aborts the session, as the heartbeat does.
        /// </summary>
        private void AmsRouterNotification(object sender, AmsRouterNotificationEventArgs e)
        {
            TcAdsClient adsClient = (TcAdsClient)sender;
            string netId = adsClient.ServerNetID;
            int port = adsClient.ServerPort;

            // Null outside duplex sessions, so the event is dropped there.
            if (sessionCallbackChannel != null)
            {
                try
                {
                    sessionCallbackChannel.AmsRouterNotification(netId, 
                                                                 port,  
                                                                 e.State);
                }
                catch 
                {
                    // A failed callback means the caller cannot be reached; aborting the instance
                    // context ends the session instead of letting further events fail too.
                    if (sessionOperationContext != null)
                    {
                        sessionOperationContext.InstanceContext.Abort();
                    }                   
                }
            }
        }

        /// <summary>
        /// Forwards a symbol version change with only the NetID and port of the client that raised
        /// it.
        /// </summary>
        private void AdsSymbolVersionChanged(object sender, EventArgs e)
        {
            TcAdsClient adsClient = (TcAdsClient)sender;
            string netId = adsClient.ServerNetID;
            int port = adsClient.ServerPort;

            if (sessionCallbackChannel != null)
            {
                try
                {
                    sessionCallbackChannel.AdsSymbolVersionChanged(netId, port);
                }
                catch 
                {
                    if (sessionOperationContext != null)
                    {
                        sessionOperationContext.InstanceContext.Abort();
                    }                   
                }
            }
        }

        /// <summary>
        /// Forwards a state change after converting the library state into the service's StateInfo,
        /// the type the callback takes.
        /// </summary>
        private void AdsStateChanged(object sender, AdsStateChangedEventArgs e)
        {
            TcAdsClient adsClient = (TcAdsClient)sender;
            string netId = adsClient.ServerNetID;
            int port = adsClient.ServerPort;

            if (sessionCallbackChannel != null)
            {
                StateInfo stateInfo = new StateInfo();
                stateInfo.AdsState = e.State.AdsState;
                stateInfo.DeviceState = e.State.DeviceState;

                try
                {
                    sessionCallbackChannel.AdsStateChanged(netId,
                                                           port,
                                                           stateInfo);
                }
                catch 
                {
                    if (sessionOperationContext != null)
                    {
                        sessionOperationContext.InstanceContext.Abort();
                    }                   
                }
            }
        }

        /// <summary>
        /// Forwards the exception carried by a notification error to the caller, tagged with the
        /// client's NetID and port.
        /// </summary>
        private void AdsNotificationError(object sender, AdsNotificationErrorEventArgs e)
        {
            TcAdsClient adsClient = (TcAdsClient)sender;
            string netId = adsClient.ServerNetID;
            int port = adsClient.ServerPort;

            if (sessionCallbackChannel != null)
            {
                try
                {
                    sessionCallbackChannel.AdsNotificationError(netId, 
                                                                port,  
                                                                e.Exception);
                }
                catch 
                {
                    if (sessionOperationContext != null)
                    {
                        sessionOperationContext.InstanceContext.Abort();
                    }                   
                }
            }
        }

        /// <summary>
        /// Forwards notification data, handle, timestamp and user data to the caller, tagged with
        /// the client's NetID and port.
        /// </summary>
        private void AdsNotification(object sender, AdsNotificationEventArgs e)
        {
            TcAdsClient adsClient = (TcAdsClient)sender;
            string netId = adsClient.ServerNetID;
            int port = adsClient.ServerPort;

            if (sessionCallbackChannel != null)
            {
                try
                {
                    // The data stream is cast to MemoryStream and its underlying array is sent as
                    // returned by GetBuffer, together with e.Offset and e.Length. If the stream is
                    // another type the cast throws inside the try, and the catch aborts the
                    // session.
                    sessionCallbackChannel.AdsNotification(netId, 
                                                           port, 
                                                          ((MemoryStream)e.DataStream).GetBuffer(), 
                                                          e.Length,  
                                                          e.NotificationHandle,
                                                          e.Offset, 
                                                          e.TimeStamp, 
                                                          e.UserData);
                }
                catch 
                {
                    if (sessionOperationContext != null)
                    {
                        sessionOperationContext.InstanceContext.Abort();
                    }                   
                }
            }
        }
        #endregion

        #region IErrorHandler Members
        /// <summary>
        /// Returning false reports the error as not handled here, so WCF's default handling of the
        /// session still applies after the fault is sent.
        /// </summary>
        bool IErrorHandler.HandleError(Exception error)
        {
            return false;
        }

        /// <summary>
        /// Picks a fault by the exception's exact runtime type, so a subclass of any listed type
        /// falls through to the unexpected-error branch. Faults the service threw itself are
        /// rebuilt with their own action. ADS library exceptions become AdsErrorErrorFault (with
        /// the error code) or AdsErrorFault, and anything else is sent with a fixed message.
        /// </summary>
        void IErrorHandler.ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // GetType equality, not is, so only the exact generic fault type matches here.
            if (error.GetType() == typeof(FaultException<ArgumentErrorFault>))
            {
                FaultException<ArgumentErrorFault> argumentError = (FaultException<ArgumentErrorFault>)error; 
               
                MessageFault messageFault = argumentError.CreateMessageFault();
                fault = Message.CreateMessage(version, messageFault, argumentError.Action);
            }
            else if (error.GetType() == typeof(FaultException<AdsNotificationClientNotFoundErrorFault>))
            {
                FaultException<AdsNotificationClientNotFoundErrorFault> clientNotFoundError = (FaultException<AdsNotificationClientNotFoundErrorFault>)error;
                
                MessageFault messageFault = clientNotFoundError.CreateMessageFault();
                fault = Message.CreateMessage(version, messageFault, clientNotFoundError.Action);
            }
            else if (error.GetType() == typeof(FaultException<AdsErrorFault>))
            {
                FaultException<AdsErrorFault> clientAdsError = (FaultException<AdsErrorFault>)error;

                MessageFault messageFault = clientAdsError.CreateMessageFault();
                fault = Message.CreateMessage(version, messageFault, clientAdsError.Action);
            }
            else if (error.GetType() == typeof(FaultException<AdsErrorErrorFault>))
            {
                FaultException<AdsErrorErrorFault> clientAdsError = (FaultException<AdsErrorErrorFault>)error;

                MessageFault messageFault = clientAdsError.CreateMessageFault();
                fault = Message.CreateMessage(version, messageFault, clientAdsError.Action);
            }
            else if (error.GetType() == typeof(AdsErrorException))
            {
                // The ADS error code from the exception goes into the fault detail together with
                // its message, so the caller can tell error kinds apart.
                FaultException<AdsErrorErrorFault> adsError = new FaultException<AdsErrorErrorFault>(new AdsErrorErrorFault(error.Message, ((AdsErrorException)error).ErrorCode), error.Message, new FaultCode("AdsErrorErrorFault"));

                MessageFault messageFault = adsError.CreateMessageFault();
                fault = Message.CreateMessage(version, messageFault, adsError.Action);
            }
            else if (error.GetType() == typeof(AdsException))
            {
                // A plain AdsException has no error code, so only its message is carried.
                FaultException<AdsErrorFault> genericAdsError = new FaultException<AdsErrorFault>(new AdsErrorFault(error.Message),  error.Message, new FaultCode("AdsErrorFault"));

                MessageFault messageFault = genericAdsError.CreateMessageFault();
                fault = Message.CreateMessage(version, messageFault, genericAdsError.Action);
            }
            else
            {                
                // Fixed text only; the exception's own message and stack are not copied into the
                // fault.
                string errorReason = "An Unexpected Error occured";
                FaultException<UnexpectedErrorFault> unexpectedError = new FaultException<UnexpectedErrorFault>(new UnexpectedErrorFault(errorReason), errorReason, new FaultCode("UnexpectedErrorFault"));
                MessageFault messageFault = unexpectedError.CreateMessageFault();
                fault = Message.CreateMessage(version, messageFault, unexpectedError.Action);
            }
        }
        #endregion

        #region IServiceBehavior Members
        void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
            // No BindingParameters are needed
        }

        /// <summary>
        /// Adds this object as error handler to every channel dispatcher of the host, so
        /// ProvideFault runs for faults on all endpoints.
        /// </summary>
        void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                channelDispatcher.ErrorHandlers.Add(this);
            }
        }

        void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // No validation is needed..
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Public entry to teardown; after it, repeated calls do nothing because of the disposed
        /// flag.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
