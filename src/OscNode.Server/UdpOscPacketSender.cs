/*
 * Adapts an OscSender to IOscPacketSender by passing each packet straight to that sender;
 * Statistics is stored but not updated here.
 */
using Rug.Osc;
using Rug.Osc.Connection;


namespace OscNode.Server
{
    public class UdpOscPacketSender : IOscPacketSender
    {
        private readonly OscSender sender;
        public UdpOscPacketSender(OscSender sender)
        {
            this.sender = sender;
        }

        public void Send(OscPacket packet)
        {
            this.sender.Send(packet);
        }

        public OscCommunicationStatistics Statistics { get; set; }
    }
}
