/*
 * Connects an OSC endpoint over a SLIP serial port whose name is chosen per platform. While
 * enabled, every packet it receives goes to the shared address manager. Bind opens the port and
 * exposes it as Connection; Unbind and Dispose close it again and clear Connection.
 */
using System;
using System.IO.Ports;
using Rug;
using Rug.Loading;
using Rug.Osc;
using Rug.Osc.Connection;
using Rug.Osc.Reflection;

namespace OscNode.Server
{
    [Name("SlipOsc")]
    public class SlipOsc : ObjectBase, IOsc
    {
        public IOscConnection Connection { get; private set; }

        [OscMember]
        public PlatformDependentString Port { get; } = new PlatformDependentString();

        private OscSerial oscSerial;

        public override void Bind()
        {
            base.Bind();

            try
            {
                // The port name is the entry for the running platform, and the line is opened at
                // 115200 baud, no parity, 8 data bits and one stop bit.
                oscSerial = new OscSerial(Port.PlatformValue, 115200, 
                    false, Parity.None, 8, StopBits.One, 4096, 1000);
                
                oscSerial.Connect();

                oscSerial.PacketRecived += OscSerial_PacketRecived;

                // Connection is assigned only after the port has connected, so a failed Bind
                // leaves it as it was and only reports the error.
                Connection = new SimpleOscConnection(oscSerial, oscSerial, null, false, null, OscConnection.Reporter);

                OscConnection.Reporter.PrintEmphasized(Direction.Action, Name.OscAddress, $"Connected to slip osc port \"{Port}\".");
            }
            catch (Exception)
            {       
                OscConnection.Reporter.PrintError(Direction.Action, Name.OscAddress, $"Could not connect to slip osc port \"{Port}\".");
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
                // Connection is cleared first, so it is null even if closing the port then throws.
                Connection = null;
                oscSerial?.Dispose();

                if (oscSerial != null)
                    oscSerial.PacketRecived -= OscSerial_PacketRecived;

                oscSerial = null;

                OscConnection.Reporter.PrintEmphasized(Direction.Action, Name.OscAddress, $"Disonnected from slip osc port \"{Port}\".");
            }
            catch (Exception)
            {
                OscConnection.Reporter.PrintError(Direction.Action, Name.OscAddress, $"Could not disconnect from slip osc port \"{Port}\".");
            }
        }

        private void OscSerial_PacketRecived(OscPacket packet)
        {
            // A disabled object keeps the port open but ignores what arrives; errors while
            // processing a packet are reported without stopping the receiver.
            if (Enabled == false)
                return;

            try
            {
                OscConnection.OscAddressManager.Invoke(packet);
            }
            catch (Exception)
            {
                OscConnection.Reporter.PrintError(Direction.Action, Name.OscAddress, $"Error while processing osc message from serial port \"{Port}\".");
            }
        }
    }
}
