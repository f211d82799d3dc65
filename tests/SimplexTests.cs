/*
 * Checks the simplex HTTP endpoint of the shared host as a client sees it: reads, writes, state
 * and typed faults, each test on its own port with an empty net id. Two tests bypass the wire: one
 * calls the service's IErrorHandler directly, the other feeds messages to the inspector found on
 * the host's HTTP dispatcher.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using TwinCAT.Ads.Wcf.ErrorFaults;
using Xunit;

namespace TwinCAT.Ads.Wcf.Tests
{
    /// <summary>The simplex jobs and the fault mapping, as a client of the simplex endpoint receives them.</summary>
    [Collection("Host")]
    public class SimplexTests
    {
        private readonly HostFixture fixture;

        public SimplexTests(HostFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void WritesAndReadsByName()
        {
            ITcAdsServiceSimplex simplex = fixture.Simplex();
            simplex.Write("", 801, "MAIN.value", new byte[] { 1, 2, 3, 4 });
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, simplex.Read("", 801, "MAIN.value", 4));

            // Takes 2 bytes from index 1 of the array, {8, 7}, and writes them at the start of the
            // variable.
            simplex.Write("", 801, "MAIN.value", new byte[] { 9, 8, 7, 6 }, 1, 2);
            Assert.Equal(new byte[] { 8, 7 }, simplex.Read("", 801, "MAIN.value", 2));
        }

        [Fact]
        public void WritesAndReadsByIndexGroupAndOffset()
        {
            ITcAdsServiceSimplex simplex = fixture.Simplex();
            simplex.Write("", 802, 0x4020, 0, new byte[] { 1, 2, 3, 4 });
            simplex.Write("", 802, 0x4020, 1, new byte[] { 9, 8, 7, 6 }, 1, 2);
            // A write with no data leaves the bytes as they were: the read still gives 1, then 8
            // and 7 from the write at offset 1, then 4.
            simplex.Write("", 802, 0x4020, 0);
            Assert.Equal(new byte[] { 1, 8, 7, 4 }, simplex.Read("", 802, 0x4020, 0, 4));

            // The long forms take index groups and offsets above int.MaxValue as positive numbers.
            simplex.Write("", 802, 0xF0000000L, 0x80000000L, new byte[] { 5, 6, 7 });
            simplex.Write("", 802, 0xF0000000L, 0x80000001L, new byte[] { 1, 2, 3 }, 2, 1);
            simplex.Write("", 802, 0xF0000000L, 0x80000000L);
            // {3} is byte 2 of the array, written at offset 1 over {5, 6, 7}; the fourth byte was
            // never written and reads as 0.
            Assert.Equal(new byte[] { 5, 3, 7, 0 }, simplex.Read("", 802, 0xF0000000L, 0x80000000L, 4));
        }

        [Fact]
        public void ReadWriteWritesThenReadsAtTheSameAddress()
        {
            ITcAdsServiceSimplex simplex = fixture.Simplex();
            // Each call writes, then reads the given count at the same address: {1, 2} read as 3
            // bytes gives a never-written 0 as the third.
            Assert.Equal(new byte[] { 1, 2, 0 }, simplex.ReadWrite("", 803, 0x4020, 0, 3, new byte[] { 1, 2 }));
            Assert.Equal(new byte[] { 3, 4 }, simplex.ReadWrite("", 803, 0x4020L, 0L, 2, new byte[] { 3, 4 }));
            Assert.Equal(new byte[] { 8, 7, 0 }, simplex.ReadWrite("", 803, 0x4020, 10, 3, new byte[] { 9, 8, 7, 6 }, 1, 2));
            // Writes {6}, byte 1 of the array, over the {3, 4} left at offset 0 by the second
            // call, so {6, 4} comes back.
            Assert.Equal(new byte[] { 6, 4 }, simplex.ReadWrite("", 803, 0x4020L, 0L, 2, new byte[] { 7, 6 }, 1, 1));
        }

        [Fact]
        public void ReadsDeviceInfo()
        {
            DeviceInfo info = fixture.Simplex().ReadDeviceInfo("", 804);
            Assert.Contains("804", info.Name);
            Assert.Equal(1, info.Version.Version);
        }

        [Fact]
        public void ReadsTheStateThatWriteControlSets()
        {
            ITcAdsServiceSimplex simplex = fixture.Simplex();
            Assert.Equal(AdsState.Run, simplex.ReadState("", 805).AdsState);

            simplex.WriteControl("", 805, new StateInfo { AdsState = AdsState.Stop, DeviceState = 3 });
            StateInfo state = simplex.ReadState("", 805);
            Assert.Equal(AdsState.Stop, state.AdsState);
            Assert.Equal(3, state.DeviceState);

            // The overload with extra data still sets the given state and device state.
            simplex.WriteControl("", 805, new StateInfo { AdsState = AdsState.Reset, DeviceState = 4 }, new byte[] { 1, 2 }, 1, 1);
            state = simplex.ReadState("", 805);
            Assert.Equal(AdsState.Reset, state.AdsState);
            Assert.Equal(4, state.DeviceState);
        }

        [Fact]
        public void ArgumentAndAdsErrorsReachTheClientAsTypedFaults()
        {
            ITcAdsServiceSimplex simplex = fixture.Simplex();
            // An empty variable name gives an argument fault whose reason names the parameter; an
            // unknown symbol gives an ADS error fault carrying the error code.
            FaultException<ArgumentErrorFault> argumentError =
                Assert.Throws<FaultException<ArgumentErrorFault>>(() => simplex.Read("", 806, "", 4));
            Assert.Contains("variableName", argumentError.Detail.Reason);

            FaultException<AdsErrorErrorFault> adsError =
                Assert.Throws<FaultException<AdsErrorErrorFault>>(() => simplex.Read("", 806, "MAIN.never", 4));
            Assert.Equal(AdsErrorCode.DeviceSymbolNotFound, adsError.Detail.ErrorCode);
        }

        [Fact]
        public void ProvideFaultMapsEveryOtherError()
        {
            // An AdsException without an error code becomes an AdsErrorFault with its message as
            // reason, any other exception gets the fixed unexpected-error reason, and an already
            // typed FaultException keeps its detail.
            Assert.Equal("no code", ProvideFault<AdsErrorFault>(new AdsException("no code")).Reason);
            Assert.Equal("An Unexpected Error occured", ProvideFault<UnexpectedErrorFault>(new InvalidOperationException()).Reason);
            FaultException<AdsNotificationClientNotFoundErrorFault> typed = new FaultException<AdsNotificationClientNotFoundErrorFault>(
                new AdsNotificationClientNotFoundErrorFault("none"), "none", new FaultCode("AdsNotificationClientNotFoundErrorFault"));
            Assert.Equal("none", ProvideFault<AdsNotificationClientNotFoundErrorFault>(typed).Reason);
        }

        /// <summary>
        /// Calls ProvideFault as the dispatcher would, for SOAP 1.1, then reads the fault back;
        /// GetDetail fails unless the detail is a T, so the fault's type is checked too.
        /// </summary>
        private static T ProvideFault<T>(Exception error)
        {
            Message fault = null;
            ((IErrorHandler)new TcAdsService()).ProvideFault(error, MessageVersion.Soap11, ref fault);
            return MessageFault.CreateFault(fault, int.MaxValue).GetDetail<T>();
        }

        [Fact]
        public void SilverlightFaultBehaviorMarksFaultRepliesWithStatusOk()
        {
            // Picks the one HTTP dispatcher, leaving out the net.tcp one, and requires exactly one
            // inspector on its first endpoint.
            ChannelDispatcher simplex = Assert.Single(fixture.Host.ChannelDispatchers, d => d.Listener.Uri.Scheme == "http") as ChannelDispatcher;
            IDispatchMessageInspector inspector = Assert.Single(simplex.Endpoints[0].DispatchRuntime.MessageInspectors);

            Message fault = Message.CreateMessage(MessageVersion.Soap11, MessageFault.CreateFault(new FaultCode("X"), "x"), null);
            inspector.BeforeSendReply(ref fault, null);
            // A fault reply gets an HTTP response property with status 200 OK; a normal reply is
            // left without the property.
            Assert.Equal(System.Net.HttpStatusCode.OK, ((HttpResponseMessageProperty)fault.Properties[HttpResponseMessageProperty.Name]).StatusCode);

            Message reply = Message.CreateMessage(MessageVersion.Soap11, "reply");
            inspector.BeforeSendReply(ref reply, null);
            Assert.False(reply.Properties.ContainsKey(HttpResponseMessageProperty.Name));
        }
    }
}
