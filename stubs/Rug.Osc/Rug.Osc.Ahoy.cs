// Stand-in written for this project for the maker's Rug.Osc.Ahoy library: answers discovery queries for the services of a node.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Rug.Osc.Ahoy
{
    public class AhoyService
    {
        public string Descriptor { get; }

        public int SendPort { get; }

        public int ReceivePort { get; }

        public object[] Extra { get; }

        public AhoyService(string descriptor, int sendPort, int receivePort, object[] extra)
        {
            this.Descriptor = descriptor;
            this.SendPort = sendPort;
            this.ReceivePort = receivePort;
            this.Extra = extra;
        }
    }

    /// <summary>
    /// Answers "/ahoy", sent to its UDP port (the AHOY_PORT environment variable, else 7202), with "/ahoy descriptor sendPort receivePort" for each service.
    /// </summary>
    public class AhoyServiceProvider : IDisposable
    {
        private readonly List<AhoyService> services = new List<AhoyService>();

        private readonly UdpClient socket;

        private Thread thread;

        private volatile bool disposed;

        public AhoyServiceProvider(IPAddress networkAdapterIPAddress)
        {
            int port = int.TryParse(Environment.GetEnvironmentVariable("AHOY_PORT"), out int setting) ? setting : 7202;

            this.socket = new UdpClient(new IPEndPoint(networkAdapterIPAddress, port)) { EnableBroadcast = true };
        }

        public void Add(AhoyService service)
        {
            this.services.Add(service);
        }

        public void Start()
        {
            this.thread = new Thread(this.Answer) { Name = "Ahoy", IsBackground = true };
            this.thread.Start();
        }

        private void Answer()
        {
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);

            while (this.disposed == false)
            {
                try
                {
                    byte[] data = this.socket.Receive(ref endPoint);

                    if (OscPacket.Read(data, data.Length) is OscMessage message && message.Address == "/ahoy")
                    {
                        foreach (AhoyService service in this.services)
                        {
                            object[] arguments = new object[] { service.Descriptor, service.SendPort, service.ReceivePort }.Concat(service.Extra ?? new object[0]).ToArray();
                            byte[] answer = new OscMessage("/ahoy", arguments).ToByteArray();

                            this.socket.Send(answer, answer.Length, endPoint);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose()
        {
            this.disposed = true;
            this.socket.Dispose();
            this.thread?.Join();
        }
    }
}
