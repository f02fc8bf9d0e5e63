// Stand-in written for this project for the maker's Rug.Osc.Packaging library: a UDP listener that runs each datagram in its sender's session and filters resent packages, and a queue that sends packets on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Rug.Osc.Packaging
{
    public enum OscPackageBuilderMode
    {
        Single,
        Group,
    }

    /// <summary>
    /// Receives on a UDP port; each datagram runs between BeginSessionContext and EndSessionContext of its sender.
    /// </summary>
    public class OscPackageListener : IDisposable
    {
        private readonly int port;

        private readonly Dictionary<ulong, DateTime> packages = new Dictionary<ulong, DateTime>();

        private UdpClient socket;

        private Thread thread;

        private bool dropRest;

        private volatile bool disposed;

        public IOscAddressManager OscAddressManager { get; } = new OscAddressManager();

        public event OscPacketEvent PacketReceived;

        public event Action<IPEndPoint> BeginSessionContext;

        public event Action<IPEndPoint> EndSessionContext;

        public event Action<ulong> PackageConfirmed;

        public event EventHandler PackageExpired;

        public event Action<Exception> InnerExceptionThrown;

        public event EventHandler<UnknownAddressEventArgs> UnknownAddress
        {
            add => this.OscAddressManager.UnknownAddress += value;
            remove => this.OscAddressManager.UnknownAddress -= value;
        }

        public OscPackageListener(int port)
        {
            this.port = port;
        }

        public void Attach(string address, Action<OscMessage> handler) => this.OscAddressManager.Attach(address, handler);

        public void Connect()
        {
            this.socket = new UdpClient(new IPEndPoint(IPAddress.Any, this.port));
            this.thread = new Thread(this.Receive) { Name = $"Osc package listener {this.port}", IsBackground = true };
            this.thread.Start();
        }

        private void Receive()
        {
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);

            while (this.disposed == false)
            {
                byte[] data;

                try
                {
                    data = this.socket.Receive(ref endPoint);
                }
                catch (Exception)
                {
                    continue;
                }

                try
                {
                    OscPacket packet = OscPacket.Read(data, data.Length);

                    this.PacketReceived?.Invoke(packet);
                    this.BeginSessionContext?.Invoke(endPoint);

                    try
                    {
                        this.dropRest = false;
                        this.Invoke(packet);
                    }
                    finally
                    {
                        this.EndSessionContext?.Invoke(endPoint);
                    }
                }
                catch (Exception ex)
                {
                    if (this.disposed == false)
                    {
                        this.InnerExceptionThrown?.Invoke(ex);
                    }
                }
            }
        }

        private void Invoke(OscPacket packet)
        {
            if (packet is OscBundle bundle)
            {
                foreach (OscPacket item in bundle.TakeWhile(item => this.dropRest == false))
                {
                    this.Invoke(item);
                }
            }
            else
            {
                this.OscAddressManager.Invoke(packet);
            }
        }

        /// <summary>
        /// Confirms a package the first time its id is seen; seen again while remembered, the rest of its bundle is dropped.
        /// </summary>
        public void FilterPacket(ulong id, float seconds)
        {
            lock (this.packages)
            {
                if (this.packages.ContainsKey(id))
                {
                    this.dropRest = true;

                    return;
                }

                this.packages[id] = DateTime.UtcNow.AddSeconds(seconds);
            }

            this.PackageConfirmed?.Invoke(id);
        }

        /// <summary>
        /// Forgets the ids whose time has passed.
        /// </summary>
        public void Expunge()
        {
            ulong[] expired;

            lock (this.packages)
            {
                expired = this.packages.Where(item => item.Value < DateTime.UtcNow).Select(item => item.Key).ToArray();

                foreach (ulong id in expired)
                {
                    this.packages.Remove(id);
                }
            }

            foreach (ulong id in expired)
            {
                this.PackageExpired?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            this.disposed = true;
            this.socket?.Dispose();

            if (this.thread != null && this.thread != Thread.CurrentThread)
            {
                this.thread.Join();
            }
        }
    }

    /// <summary>
    /// Queues packets for one remote end point and sends them on Flush or Pump.
    /// </summary>
    public class OscPackageQueue : IDisposable
    {
        private readonly List<OscPacket> queue = new List<OscPacket>();

        private readonly IPEndPoint local;

        private readonly IPEndPoint remote;

        private ulong packageID;

        private UdpClient socket;

        public OscPackageBuilderMode Mode { get; set; }

        public event OscPacketEvent PacketTransmitted;

        public event Action<ulong, OscBundle> BundleComplete;

        public OscPackageQueue(uint identifier, IPAddress localAddress, int localPort, IPAddress remoteAddress, int remotePort, OscPackageListener listener)
        {
            this.packageID = (ulong)identifier << 32;
            this.local = new IPEndPoint(localAddress, localPort);
            this.remote = new IPEndPoint(remoteAddress, remotePort);
        }

        public void Connect()
        {
            lock (this.queue)
            {
                this.socket = new UdpClient(this.local) { EnableBroadcast = true };
            }
        }

        public void Add(params OscPacket[] packets)
        {
            lock (this.queue)
            {
                this.queue.AddRange(packets);
            }
        }

        public void Pump() => this.Flush();

        public void Flush()
        {
            lock (this.queue)
            {
                if (this.socket == null || this.queue.Count == 0)
                {
                    return;
                }

                if (this.Mode == OscPackageBuilderMode.Group)
                {
                    OscBundle bundle = new OscBundle(1, this.queue.ToArray());

                    this.Transmit(bundle);
                    this.BundleComplete?.Invoke(this.packageID++, bundle);
                }
                else
                {
                    foreach (OscPacket packet in this.queue)
                    {
                        this.Transmit(packet);
                        this.PacketTransmitted?.Invoke(packet);
                    }
                }

                this.queue.Clear();
            }
        }

        /// <summary>
        /// Sends /$pack id back at once.
        /// </summary>
        public void SendPacketReturnMessage(ulong id)
        {
            lock (this.queue)
            {
                this.Transmit(new OscMessage("/$pack", (long)id));
            }
        }

        private void Transmit(OscPacket packet)
        {
            byte[] data = packet.ToByteArray();

            this.socket?.Send(data, data.Length, this.remote);
        }

        public void Close() => this.Dispose();

        public void Dispose()
        {
            lock (this.queue)
            {
                this.socket?.Dispose();
                this.socket = null;
            }
        }
    }
}
