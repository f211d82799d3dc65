/*
 * Runs the service's duplex contract end to end against the shared host over net.tcp. xUnit makes
 * a new instance for each test, so each test has its own channel factory, channel and Callbacks
 * object. The InstanceContext hands every callback sent on that session to this object, which
 * keeps them until a test takes them with Next. Tests cause events through the duplex channel, a
 * simplex client of the same host or Device, then wait for the named callback and check its
 * arguments by position. Each test uses its own port, 901 to 908.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using TwinCAT.Ads.Wcf.ErrorFaults;
using Xunit;

namespace TwinCAT.Ads.Wcf.Tests
{
    /// <summary>The duplex jobs, through a real duplex client of the host's net.tcp endpoint.</summary>
    [Collection("Host")]
    public class DuplexTests : IDisposable
    {
        private const string LocalNetId = "127.0.0.1.1.1";

        private readonly HostFixture fixture;
        private readonly Callbacks callbacks = new Callbacks();
        private readonly DuplexChannelFactory<ITcAdsServiceDuplex> factory;
        private readonly ITcAdsServiceDuplex duplex;

        public DuplexTests(HostFixture fixture)
        {
            this.fixture = fixture;
            factory = new DuplexChannelFactory<ITcAdsServiceDuplex>(new InstanceContext(callbacks),
                new NetTcpBinding(SecurityMode.None), HostFixture.DuplexAddress);
            // Opened here with retries, so a stalled connection is dealt with in the constructor
            // and not in a test's first call.
            duplex = Open(factory);
        }

        /// <summary>Mono's net.tcp listener now and then loses a connection that comes while it waits for the next one:
        /// an open that stalls is left to the factory, which aborts it, and another one is made.</summary>
        private static ITcAdsServiceDuplex Open(DuplexChannelFactory<ITcAdsServiceDuplex> factory)
        {
            // At most three attempts of five seconds each: after a stalled third attempt, 3 < 3 is
            // false and Assert.True throws, which ends the loop and fails the test.
            for (int attempt = 1; ; attempt++)
            {
                ITcAdsServiceDuplex channel = factory.CreateChannel();
                IAsyncResult opening = ((ICommunicationObject)channel).BeginOpen(null, null);
                if (opening.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)))
                {
                    ((ICommunicationObject)channel).EndOpen(opening);
                    return channel;
                }
                Assert.True(attempt < 3, "The duplex endpoint does not answer");
            }
        }

        public void Dispose()
        {
            // Abort also ends every channel the factory made, including the stalled ones from
            // Open, without waiting for a graceful close.
            factory.Abort();
        }

        [Fact]
        public void WritesAndReadsOverTheDuplexEndpoint()
        {
            duplex.Write(LocalNetId, 901, "MAIN.value", new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, duplex.Read(LocalNetId, 901, "MAIN.value", 3));
        }

        [Fact]
        public void HeartBeatReachesTheClient()
        {
            duplex.ReadState(LocalNetId, 902);
            callbacks.Next("HeartBeat");
        }

        [Fact]
        public void AdsStateChangedReachesTheSubscriber()
        {
            duplex.SubscribeAdsStateChangedEvent(LocalNetId, 903);
            // The state is changed through the simplex endpoint, a different client from the
            // subscriber, and the event still reaches this session's callbacks.
            fixture.Simplex().WriteControl(LocalNetId, 903, new StateInfo { AdsState = AdsState.Stop, DeviceState = 7 });

            object[] args = callbacks.Next("AdsStateChanged");
            Assert.Equal(LocalNetId, args[0]);
            Assert.Equal(903, args[1]);
            Assert.Equal(AdsState.Stop, ((StateInfo)args[2]).AdsState);
            Assert.Equal(7, ((StateInfo)args[2]).DeviceState);
        }

        /// <summary>
        /// Runs once for each AddDeviceNotification overload: by symbol name, and by index group
        /// and offset as int and as long. Both numeric forms watch 0x4020 offset 8, which write
        /// fills through the int overload.
        /// </summary>
        [Theory]
        [InlineData("name")]
        [InlineData("int")]
        [InlineData("long")]
        public void AdsNotificationReachesTheSubscriberUntilDeleted(string form)
        {
            ITcAdsServiceSimplex simplex = fixture.Simplex();
            Action<byte[]> write = data => simplex.Write(LocalNetId, 904, 0x4020, 8, data);
            if (form == "name")
            {
                write = data => simplex.Write(LocalNetId, 904, "MAIN.watched", data);
            }
            // Written before the notification is added, so the first callback after registration
            // with OnChange already carries {1, 2}.
            write(new byte[] { 1, 2 });

            duplex.SubscribeAdsNotificationEvent(LocalNetId, 904);
            // A lambda, so the second registration below uses the same overload; each watches 2
            // bytes and passes "user data", which comes back as the last callback argument.
            Func<int> add = () => form == "name" ? duplex.AddDeviceNotification(LocalNetId, 904, "MAIN.watched", 2, AdsTransMode.OnChange, 0, 0, "user data")
                : form == "int" ? duplex.AddDeviceNotification(LocalNetId, 904, 0x4020, 8, 2, AdsTransMode.OnChange, 0, 0, "user data")
                : duplex.AddDeviceNotification(LocalNetId, 904, 0x4020L, 8L, 2, AdsTransMode.OnChange, 0, 0, "user data");
            int handle = add();
            AssertNotification(callbacks.Next("AdsNotification"), new byte[] { 1, 2 }, handle);

            write(new byte[] { 3, 4 });
            AssertNotification(callbacks.Next("AdsNotification"), new byte[] { 3, 4 }, handle);

            // Deleting one notification leaves the others of the session's client for that device.
            int other = add();
            AssertNotification(callbacks.Next("AdsNotification"), new byte[] { 3, 4 }, other);
            duplex.DeleteDeviceNotification(LocalNetId, 904, handle);
            write(new byte[] { 5, 6 });
            AssertNotification(callbacks.Next("AdsNotification"), new byte[] { 5, 6 }, other);
            // With a one second wait Next returns null instead of failing, so this passes only if
            // no further notification arrives for either handle.
            Assert.Null(callbacks.Next("AdsNotification", 1));
        }

        /// <summary>
        /// Positions follow Callbacks.AdsNotification: 2 data, 3 length, 4 handle, 5 offset, 7 user
        /// data. The value is cut out of the buffer by offset and length; with offset 4 and length
        /// 2 it is bytes 4 and 5.
        /// </summary>
        private static void AssertNotification(object[] args, byte[] data, int handle)
        {
            Assert.Equal(data, ((byte[])args[2]).Skip((int)args[5]).Take((int)args[3]).ToArray());
            Assert.Equal(handle, args[4]);
            Assert.Equal("user data", args[7]);
        }

        [Fact]
        public void LoadingANewProgramReachesTheSubscriberAsSymbolVersionChangedAndNotificationError()
        {
            fixture.Simplex().Write(LocalNetId, 905, "MAIN.watched", new byte[] { 1 });
            duplex.SubscribeAdsSymbolVersionChangedEvent(LocalNetId, 905);
            duplex.SubscribeAdsNotificationErrorEvent(LocalNetId, 905);
            int handle = duplex.AddDeviceNotification(LocalNetId, 905, "MAIN.watched", 1, AdsTransMode.OnChange, 0, 0, null);

            // Loading a program on this port is expected to raise both subscribed callbacks: a
            // symbol version change and an error naming the now invalid handle.
            Device.LoadProgram(LocalNetId, 905);

            object[] args = callbacks.Next("AdsSymbolVersionChanged");
            Assert.Equal(new object[] { LocalNetId, 905 }, args);
            // IsType demands exactly Exception, not a subclass; position 2 is the exception, after
            // net id and port.
            Exception error = Assert.IsType<Exception>(callbacks.Next("AdsNotificationError")[2]);
            Assert.Contains("Notification handle " + handle + " is invalid", error.Message);
        }

        [Fact]
        public void AmsRouterNotificationReachesTheSubscriber()
        {
            duplex.SubscribeAmsRouterNotificationEvent(LocalNetId, 906);
            // SetRouterState takes no net id or port, yet the subscriber on port 906 receives each
            // change, with the state at position 2.
            Device.SetRouterState(AmsRouterState.Stop);
            Assert.Equal(AmsRouterState.Stop, callbacks.Next("AmsRouterNotification")[2]);
            Device.SetRouterState(AmsRouterState.Start);
            Assert.Equal(AmsRouterState.Start, callbacks.Next("AmsRouterNotification")[2]);
        }

        [Fact]
        public void SetsAndGetsTheTimeoutOfTheSessionsAdsClient()
        {
            // The timeout belongs to the session's ADS client for this net id and port. Without a
            // subscription, as on port 908 below, GetTimeout and SetTimeout fail with a
            // client-not-found fault.
            duplex.SubscribeAdsStateChangedEvent(LocalNetId, 907);
            Assert.Equal(5000, duplex.GetTimeout(LocalNetId, 907));
            duplex.SetTimeout(LocalNetId, 907, 1000);
            Assert.Equal(1000, duplex.GetTimeout(LocalNetId, 907));
        }

        // Faults are not provoked over the duplex endpoint, where a Mono client cannot read them: see NOTES.md.
        [Fact]
        public void RefusesBadArgumentsAndMissingAdsClients()
        {
            // The service object is called in process, not over a channel, so its FaultExceptions
            // reach the test directly. Port 908 never had a subscription.
            using (TcAdsService service = new TcAdsService())
            {
                Assert.Throws<FaultException<AdsNotificationClientNotFoundErrorFault>>(() => service.GetTimeout(LocalNetId, 908));
                Assert.Throws<FaultException<AdsNotificationClientNotFoundErrorFault>>(() => service.SetTimeout(LocalNetId, 908, 1));
                // With -1 the argument fault comes before the missing-client fault, so the
                // argument is checked first.
                Assert.Throws<FaultException<ArgumentErrorFault>>(() => service.SetTimeout(LocalNetId, 908, -1));
                Assert.Throws<FaultException<ArgumentErrorFault>>(() => service.AddDeviceNotification(LocalNetId, 908, 0x4020, 0, 0, AdsTransMode.OnChange, 0, 0, null));
            }
        }

        /// <summary>
        /// Multiple lets callbacks run concurrently, and without the synchronization context they
        /// run on WCF's own threads, never needing the test thread that is blocked in Next.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private sealed class Callbacks : ITcAdsServiceCallbacks
        {
            /// <summary>
            /// Callbacks in arrival order; the list is also the monitor that Next waits on and Add
            /// pulses.
            /// </summary>
            private readonly List<Tuple<string, object[]>> received = new List<Tuple<string, object[]>>();

            /// <summary>The arguments of the next callback of that name, or null when none comes within the seconds.
            /// Callbacks of other names are kept: the device raises its events on several threads.</summary>
            public object[] Next(string name, int seconds = 10)
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
                lock (received)
                {
                    for (;;)
                    {
                        // Find takes the earliest match, so callbacks of one name come out in
                        // arrival order.
                        Tuple<string, object[]> callback = received.Find(c => c.Item1 == name);
                        if (callback != null)
                        {
                            received.Remove(callback);
                            return callback.Item2;
                        }
                        TimeSpan left = deadline - DateTime.UtcNow;
                        // Wait releases the lock and returns false on timeout; a wakeup that
                        // brings only other names loops back to wait out the rest of the fixed
                        // deadline.
                        if (left <= TimeSpan.Zero || !Monitor.Wait(received, left))
                        {
                            break;
                        }
                    }
                }
                // Only the default ten second wait fails the test; a shorter one, as Next(name,
                // 1), returns null to say nothing came.
                Assert.True(seconds < 10, name + " did not come");
                return null;
            }

            private void Add(string name, params object[] args)
            {
                lock (received)
                {
                    received.Add(Tuple.Create(name, args));
                    Monitor.PulseAll(received);
                }
            }

            /// <summary>
            /// Each callback stores its parameters in declaration order, the positions the tests
            /// index into.
            /// </summary>
            public void HeartBeat() { Add("HeartBeat"); }
            public void AmsRouterNotification(string netId, int port, AmsRouterState state) { Add("AmsRouterNotification", netId, port, state); }
            public void AdsSymbolVersionChanged(string netId, int port) { Add("AdsSymbolVersionChanged", netId, port); }
            public void AdsStateChanged(string netId, int port, StateInfo stateInfo) { Add("AdsStateChanged", netId, port, stateInfo); }
            public void AdsNotificationError(string netId, int port, Exception exception) { Add("AdsNotificationError", netId, port, exception); }
            public void AdsNotification(string netId, int port, byte[] data, int length, int notificationHandle, int offset, long timeStamp, object userData)
            {
                Add("AdsNotification", netId, port, data, length, notificationHandle, offset, timeStamp, userData);
            }
        }
    }
}
