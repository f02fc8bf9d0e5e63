/*
 * Adapts an OscListener to IOscPacketReceiver by re-raising each packet the listener receives as
 * its own PacketRecived event; the handler is attached in the constructor and never detached here.
 */
using Rug.Osc;
using Rug.Osc.Connection;


namespace OscNode.Server
{
    public class UdpOscPacketReceiver : IOscPacketReceiver
    {
        public UdpOscPacketReceiver(OscListener oscListener)
        {
            OscListener = oscListener;

            this.OscListener.PacketReceived += OscListener_PacketReceived;
        }

        private void OscListener_PacketReceived(OscPacket packet)
        {
            this.PacketRecived?.Invoke(packet);
        }

        public event OscPacketEvent PacketRecived;

        public OscCommunicationStatistics Statistics { get; set; }
        
        public OscListener OscListener { get; }
    }
}
