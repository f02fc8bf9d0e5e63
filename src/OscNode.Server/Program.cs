/*
 * Runs an OSC node configured from up to four command-line arguments, and starts it again for as
 * long as its host ends in the Restarting state. Each pass builds a fresh connection and host,
 * loads the configuration, connects, starts the host and blocks in Wait. A failed load exits with
 * 1; any other end returns 0.
 */
using System.Net;
using Rug.Osc.Connection;

namespace OscNode.Server
{
    public static class Program
    {
        /// <summary>
        /// Arguments: [config file] [receive port] [send port] [send address].
        /// </summary>
        public static int Main(string[] args)
        {
            string configurationFile = args.Length > 0 ? args[0] : "~/OscNode.xml";
            int receivePort = args.Length > 1 ? int.Parse(args[1]) : 7200;
            int sendPort = args.Length > 2 ? int.Parse(args[2]) : 7201;
            IPAddress sendAddress = args.Length > 3 ? IPAddress.Parse(args[3]) : IPAddress.Loopback;

            IReporter reporter = new ConsoleReporter();
            HostLifeCycle lifeCycle;

            do
            {
                NetworkConnectionInfo info = new NetworkConnectionInfo("OscNode", IPAddress.Any, sendAddress, sendPort, receivePort);

                using (ServerConnection connection = new ServerConnection(reporter, info))
                using (Host host = new Host(reporter, connection))
                {
                    if (host.Load(configurationFile) == false)
                    {
                        return 1;
                    }

                    connection.Connect();
                    host.Start();
                    host.Wait();

                    // Copied out while the host still exists, because both using blocks dispose it
                    // before the loop condition is tested.
                    lifeCycle = host.LifeCycle;
                }
            }
            while (lifeCycle == HostLifeCycle.Restarting);

            return 0;
        }
    }
}
