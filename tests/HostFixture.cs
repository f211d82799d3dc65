/*
 * Opens the real host through Program.Open once for every test class in the "Host" collection,
 * which xUnit gives this single instance, and hands out simplex clients over basic HTTP. Dispose
 * aborts those clients, then closes the host.
 */
using System;
using System.ServiceModel;
using TwinCAT.Ads.Wcf.Host;
using Xunit;

namespace TwinCAT.Ads.Wcf.Tests
{
    /// <summary>The host's own setup (Program.Open) on other loopback ports, shared by every test.</summary>
    public sealed class HostFixture : IDisposable
    {
        public const string SimplexAddress = "http://localhost:18080/TcAdsService";
        public const string DuplexAddress = "net.tcp://localhost:18081/TcAdsService";

        private readonly ChannelFactory<ITcAdsServiceSimplex> simplexFactory =
            new ChannelFactory<ITcAdsServiceSimplex>(new BasicHttpBinding(), SimplexAddress);

        public HostFixture()
        {
            Host = Program.Open(SimplexAddress, DuplexAddress);
        }

        public ServiceHost Host { get; }

        internal ITcAdsServiceSimplex Simplex()
        {
            // A new channel on each call from one factory; none is closed here, and the factory's
            // Abort ends them all.
            return simplexFactory.CreateChannel();
        }

        public void Dispose()
        {
            simplexFactory.Abort();
            Host.Close();
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
