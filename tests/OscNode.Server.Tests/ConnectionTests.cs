/*
 * End-to-end tests that run the program in this process through Node and talk to it over loopback
 * UDP, checking where replies and output go, how a package is acknowledged and replayed, the ahoy
 * discovery answer, and the UDP and SLIP transports. Each test writes the node's objects as XML,
 * waits in Ready until the node answers, then sends messages and asserts on what comes back. Each
 * Client binds the node's send port on its own 127.0.0.x address, so a client sees only the
 * packets the node sends to that address.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Rug.Osc;
using Xunit;

namespace OscNode.Server.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// The tick starts disabled, so the noise object puts out nothing until a test enables it.
        /// The interval of 20 is the value the first Ask calls expect to read back.
        /// </summary>
        private const string Tick = "<Tick Name=\"/tick\" Interval=\"20\" Enabled=\"false\" /><Noise Name=\"/noise\" TimingSource=\"/tick\" />";

        [Fact]
        public void EachClientGetsItsOwnAnswersAndTheNodesOutputGoesToTheSendAddress()
        {
            using (Client broadcast = new Client("127.0.0.2"))
            using (Client three = new Client("127.0.0.3"))
            using (Client four = new Client("127.0.0.4"))
            using (Node node = new Node(Tick, "127.0.0.2"))
            {
                node.Ready();

                Assert.Equal(new object[] { "/tick/interval", 20 }, three.Ask("/tick/interval"));
                Assert.Equal(new object[] { "/noise/timingSource", "/tick" }, four.Ask("/noise/timingSource"));
                // The always-false condition makes Receive wait the full 300 ms. An empty result
                // shows that the answers to three and four did not also reach the send address.
                Assert.Empty(broadcast.Receive(message => false, 300));

                // Enabling the tick from three starts the noise output. The output must arrive at
                // the send address and not at four, a client that asked something earlier.
                three.Send("/tick/enabled", true);

                Assert.Contains(broadcast.Receive(message => message.Address == "/noise/output"), message => message.Address == "/noise/output");
                Assert.DoesNotContain(four.Receive(message => false, 300), message => message.Address == "/noise/output");
            }
        }

        [Fact]
        public void APackageIsAcknowledgedToItsSenderAloneAndRunsOnceWhenResent()
        {
            using (Client other = new Client("127.0.0.3"))
            using (Node node = new Node(Tick, "127.0.0.2"))
            {
                node.Ready();
                Assert.Equal(new object[] { "/tick/interval", 20 }, other.Ask("/tick/interval"));

                // The bundle holds a "/$pack" message with id 7 and a message that sets the
                // interval to 40. The test expects the id to be acknowledged only to the sender
                // and the set to take effect.
                OscBundle package = new OscBundle(1, new OscMessage("/$pack", 7L), new OscMessage("/tick/interval", 40));

                node.Client.Send(package, Node.ReceivePort);
                Assert.Contains(node.Client.Receive(message => message.Address == "/$pack"), message => message.Address == "/$pack" && (long)message[0] == 7L);
                Assert.DoesNotContain(other.Receive(message => false, 300), message => message.Address == "/$pack");
                Assert.Equal(new object[] { "/tick/interval", 40 }, node.Client.Ask("/tick/interval"));

                // After the interval is changed to 30, the same package is sent again. It is still
                // acknowledged, but the interval stays 30, so the package's set did not run a
                // second time.
                node.Client.Send("/tick/interval", 30);
                node.Client.Send(package, Node.ReceivePort);
                Assert.Contains(node.Client.Receive(message => message.Address == "/$pack"), message => message.Address == "/$pack" && (long)message[0] == 7L);
                Assert.Equal(new object[] { "/tick/interval", 30 }, node.Client.Ask("/tick/interval"));
            }
        }

        [Fact]
        public void AhoyAnswersWithTheDescriptorAndPortsUntilTheNodeCloses()
        {
            using (UdpClient seeker = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (Node node = new Node(Tick))
            {
                node.Ready();

                // The query goes to AhoyPort, which Node hands to the program through the
                // AHOY_PORT environment variable. The expected answer names the descriptor, then
                // the send port 17201, then the receive port 17200.
                byte[] query = new OscMessage("/ahoy").ToByteArray();
                IPEndPoint from = null;
                seeker.Client.ReceiveTimeout = 2000;
                seeker.Send(query, query.Length, new IPEndPoint(IPAddress.Loopback, Node.AhoyPort));
                byte[] answer = seeker.Receive(ref from);

                Assert.Equal("/ahoy \"OscNode\", 17201, 17200", OscPacket.Read(answer, answer.Length).ToString());

                // Once the node has closed, nothing answers. The 2000 ms receive timeout then runs
                // out and Receive throws SocketException.
                Assert.Equal(0, node.Close());
                seeker.Send(query, query.Length, new IPEndPoint(IPAddress.Loopback, Node.AhoyPort));
                Assert.Throws<SocketException>(() => seeker.Receive(ref from));
            }
        }

        [Fact]
        public void UdpOscMessagesDriveTheNode()
        {
            // The UdpOsc object listens on 17302. The message is sent there from node.Client's
            // socket, and the 200 ms sleep gives the node time to apply it before it is read back
            // through the main port.
            using (Node node = new Node(Tick + "<UdpOsc Name=\"/udp\" SendUri=\"udp://127.0.0.1:17301\" ReceiveUri=\"udp://127.0.0.1:17302\" />"))
            {
                node.Ready();

                node.Client.Send(new OscMessage("/tick/interval", 33), 17302);
                Thread.Sleep(200);

                Assert.Equal(new object[] { "/tick/interval", 33 }, node.Client.Ask("/tick/interval"));
            }
        }

        [Fact]
        public void SlipOscOnASerialPortDrivesTheNode()
        {
            string folder = Directory.CreateTempSubdirectory("OscNodeSerial").FullName;

            // socat links a pair of pseudo-terminals into the temporary folder: "node" is opened
            // by the node and "device" stands for the far end. The test needs socat on the PATH.
            using (Process socat = Process.Start("socat", $"pty,raw,echo=0,link={folder}/node pty,raw,echo=0,link={folder}/device"))
            {
                try
                {
                    SpinWait.SpinUntil(() => File.Exists($"{folder}/node") && File.Exists($"{folder}/device"), 5000);

                    // Besides the working port, one object names a path that does not exist and
                    // one has a Win32NT prefix. The test expects both to be reported as failing,
                    // with the Win32NT port coming out as an empty string.
                    using (Node node = new Node(Tick + $"<SlipOsc Name=\"/slip\" Port=\"Unix:{folder}/node\" /><SlipOsc Name=\"/none\" Port=\"Unix:{folder}/none\" /><SlipOsc Name=\"/windows\" Port=\"Win32NT:COM3\" />"))
                    {
                        node.Ready();
                        Assert.Contains($"/none: Could not connect to slip osc port \"{folder}/none\".", Node.Output);
                        Assert.Contains("/windows: Could not connect to slip osc port \"\".", Node.Output);

                        // The arguments 0xDB and 0xC0 place SLIP's escape and end byte values
                        // inside the message. For example, the int 0xDB encodes as 00 00 00 DB,
                        // which the frame escapes to 00 00 00 DB DD.
                        byte[] message = new OscMessage("/tick/interval", 0xDB, 0xC0).ToByteArray();
                        // The frame is built as END, then each byte escaped (C0 to DB DC, DB to DB
                        // DD), then END.
                        byte[] frame = new byte[] { 0xC0 }.Concat(message.SelectMany(b => b == 0xC0 ? new byte[] { 0xDB, 0xDC } : b == 0xDB ? new byte[] { 0xDB, 0xDD } : new[] { b })).Concat(new byte[] { 0xC0 }).ToArray();
                        File.WriteAllBytes($"{folder}/device", frame);
                        Thread.Sleep(300);

                        // The interval reads back as 0xDB, which shows that the node removed the
                        // escapes before reading the message.
                        Assert.Equal(new object[] { "/tick/interval", 0xDB }, node.Client.Ask("/tick/interval"));
                    }
                }
                finally
                {
                    // Killing socat in finally keeps the terminal pair from outliving a failed
                    // test.
                    socat.Kill();
                }
            }
        }
    }
}
