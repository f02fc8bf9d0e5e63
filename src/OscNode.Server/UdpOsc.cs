/*
 * Opens an OSC link over UDP from two configured URIs and feeds incoming packets into the current
 * address manager. Bind resolves each URI's host through DNS, takes the first address, creates a
 * sender and a listener on the given ports, wraps them in a SimpleOscConnection exposed as
 * Connection, and connects both. Unbind disposes them and clears the references, and Dispose just
 * unbinds. A failure in either step is reported with both URIs rather than thrown, so a bad host
 * name leaves the object loaded but unconnected.
 */
using System;
using System.Linq;
using System.Net;

using Rug.Osc;
using Rug.Osc.Connection;
using Rug.Osc.Reflection;
using Rug.Osc.Namespaces;
using Rug.Loading;

namespace OscNode.Server
{
    [Name("UdpOsc")]
    public class UdpOsc : ObjectBase, IOsc, IObject, INamespaceObject, ILoadable, IDisposable
    {
        public IOscConnection Connection { get; private set; }

        [OscMember(null, "")]
        public Uri SendUri { get; set; }

        [OscMember(null, "")]
        public Uri ReceiveUri { get; set; }
        
        private OscSender sender;
        private OscListener listener;

        public override void Bind()
        {
            base.Bind();

            try
            {
                IPAddress sendAddress = Dns.GetHostAddresses(this.SendUri.Host).FirstOrDefault();
                this.sender = new OscSender(sendAddress, this.SendUri.Port);

                IPAddress receiveAddress = Dns.GetHostAddresses(this.ReceiveUri.Host).FirstOrDefault();
                this.listener = new OscListener(receiveAddress, this.ReceiveUri.Port);

                // The connection shares the listener's address manager, has message packaging
                // turned off and no connection info, and reports through the current reporter.
                this.Connection = new SimpleOscConnection(new UdpOscPacketReceiver(this.listener), new UdpOscPacketSender(this.sender), this.listener.OscAddressManager, false, null, OscConnection.Reporter);
            
                // Subscribed before Connect, so packets are handled from the moment the listener
                // starts.
                this.listener.PacketReceived += Listener_PacketReceived;

                this.sender.Connect();
                this.listener.Connect();

                OscConnection.Reporter.PrintEmphasized(Direction.Out, Name.OscAddress, $"Connected osc (Send: \"{SendUri}\", Receive: \"{ReceiveUri}\").");
            }
            catch(Exception)
            {
                OscConnection.Reporter.PrintError(Direction.Out, Name.OscAddress, $"Could not connect osc (Send: \"{SendUri}\", Receive: \"{ReceiveUri}\").");
            }
        }

        /// <summary>
        /// Packets received while disabled are dropped. Dispatch goes to OscConnection's address
        /// manager, and an exception from a handler is reported instead of propagating out of the
        /// receive callback.
        /// </summary>
        private void Listener_PacketReceived(OscPacket packet)
        {
            if (Enabled == false)
            {
                return;
            }

            try
            {
                OscConnection.OscAddressManager.Invoke(packet);
            }
            catch (Exception)
            {
                OscConnection.Reporter.PrintError(Direction.Out, Name.OscAddress, $"Error while processing osc message from (Send: \"{SendUri}\", Receive: \"{ReceiveUri}\").");
            }
        }

        public void Dispose()
        {
            Unbind();
        }

        public override void Unbind()
        {
            base.Unbind();

            try
            {
                this.sender?.Dispose();
                this.listener?.Dispose();

                if (this.listener != null)
                {
                    this.listener.PacketReceived -= Listener_PacketReceived;
                }

                // Cleared so that a later Bind starts from new objects and a repeated Unbind
                // disposes nothing a second time.
                this.sender = null;
                this.listener = null;

                OscConnection.Reporter.PrintEmphasized(Direction.Out, Name.OscAddress, $"Disonnected from (Send: \"{SendUri}\", Receive: \"{ReceiveUri}\").");
            }
            catch (Exception)
            {
                OscConnection.Reporter.PrintError(Direction.Out, Name.OscAddress, $"Could not disconnect from (Send: \"{SendUri}\", Receive: \"{ReceiveUri}\").");
            }
        }
    }
}
