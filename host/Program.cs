using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace TwinCAT.Ads.Wcf.Host
{
    /// <summary>
    /// Hosts TcAdsService: ITcAdsServiceSimplex over basicHttpBinding and ITcAdsServiceDuplex over netTcpBinding.
    /// Usage: mono TwinCAT.Ads.Wcf.Host.exe [simplexAddress [duplexAddress]]
    /// </summary>
    public static class Program
    {
        public const string SimplexAddress = "http://localhost:8080/TcAdsService";
        public const string DuplexAddress = "net.tcp://localhost:8081/TcAdsService";

        public static void Main(string[] args)
        {
            ServiceHost host = Open(args.Length > 0 ? args[0] : SimplexAddress, args.Length > 1 ? args[1] : DuplexAddress);
            foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
            {
                Console.WriteLine("{0} listens on {1}", endpoint.Contract.Name, endpoint.Address.Uri);
            }
            Console.WriteLine("Press Enter to stop.");
            // Started without a terminal, standard input ends at once: then the host runs until the process is stopped.
            if (Console.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            host.Close();
        }

        /// <summary>
        /// Opens TcAdsService with both endpoints. Neither .NET nor Mono applies the service class itself as a
        /// behavior (its IErrorHandler maps the faults), and Mono applies none of its IServiceBehavior attributes
        /// but ServiceBehaviorAttribute: the host adds the project's own (AspNetCompatibilityRequirements concerns
        /// ASP.NET hosting only, and Mono's throws NotImplementedException).
        /// </summary>
        public static ServiceHost Open(string simplexAddress, string duplexAddress)
        {
            ServiceHost host = new ServiceHost(typeof(TcAdsService));
            host.AddServiceEndpoint(typeof(ITcAdsServiceSimplex), new BasicHttpBinding(), simplexAddress);
            host.AddServiceEndpoint(typeof(ITcAdsServiceDuplex), new NetTcpBinding(SecurityMode.None), duplexAddress);
            host.Description.Behaviors.Add(new TcAdsService());
            foreach (IServiceBehavior behavior in typeof(TcAdsService).GetCustomAttributes(typeof(IServiceBehavior), true))
            {
                if (behavior.GetType().Assembly == typeof(TcAdsService).Assembly && !host.Description.Behaviors.Contains(behavior.GetType()))
                {
                    host.Description.Behaviors.Add(behavior);
                }
            }
            host.Open();
            return host;
        }
    }
}
