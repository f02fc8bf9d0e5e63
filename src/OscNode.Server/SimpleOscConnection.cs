/*
 * Adapts a separate packet receiver and sender into an IOscConnection, holding the address
 * manager, connection info and reporter it is given. Connect and Flush do nothing, so each Send
 * goes straight to the sender. Disposal reaches the receiver and sender only when they implement
 * IDisposable.
 */
using System;
using Rug.Osc;
using Rug.Osc.Connection;

using Rug.Loading;

namespace OscNode.Server
{
    public class SimpleOscConnection : IOscConnection, IDisposable
    {
        public IOscConnectionInfo ConnectionInfo { get; }

        public IOscPacketReceiver Receiver { get; private set; }
        public IOscPacketSender Sender { get; private set; }

        public IReporter Reporter { get; }

        public IOscAddressManager OscAddressManager { get; }

        public bool PackageMessages { get; }

        public SimpleOscConnection(IOscPacketReceiver receiver, IOscPacketSender sender, IOscAddressManager addressManager, bool packageMessages, IOscConnectionInfo connectionInfo, IReporter reporter)
        {
            this.Receiver = receiver;

            this.Sender = sender;
            this.OscAddressManager = addressManager;

            this.ConnectionInfo = connectionInfo;
            this.Reporter = reporter;

            this.PackageMessages = packageMessages;
        }

        public void Connect()
        {
            
        }

        public void Dispose()
        {
            (this.Receiver as IDisposable)?.Dispose();
            (this.Sender as IDisposable)?.Dispose();
        }

        public void Flush()
        {
           
        }

        /// <summary>
        /// Wraps the address and arguments into a single message; PackageMessages is not consulted
        /// here.
        /// </summary>
        public void Send(string oscAddress, params object[] arguments)
        {
            this.Sender.Send(new OscMessage(oscAddress, arguments));
        }

        /// <summary>
        /// Sends each packet separately, in array order; an empty array sends nothing.
        /// </summary>
        public void Send(params OscPacket[] packets)
        {
            foreach (OscPacket item in packets)
            {
                this.Sender.Send(item);
            }
        }
    }
}
