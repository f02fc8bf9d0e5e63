/*
 * Test harness that runs the program's Main on a background task against an XML object file, keeps
 * its console output and reaches it over loopback UDP through Client sockets. A Node is
 * constructed, then Ready waits for the node to answer, then Close or Dispose sends /sys/close and
 * collects the exit code. The console writer, the fixed ports and the AHOY_PORT variable are
 * shared by the whole process, so the assembly turns off parallel tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rug.Osc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OscNode.Server.Tests
{
    /// <summary>
    /// The program, started by its Main on an OscNode file as a user starts it, with its console output kept.
    /// </summary>
    internal sealed class Node : IDisposable
    {
        /// <summary>
        /// Main gets ReceivePort and SendPort as arguments, while AhoyPort reaches it through an
        /// environment variable.
        /// </summary>
        public const int ReceivePort = 17200;
        public const int SendPort = 17201;
        public const int AhoyPort = 17202;

        /// <summary>
        /// The writer is static because Console.SetOut affects the whole process. Each new Node
        /// clears it, so Output shows only the current run.
        /// </summary>
        private static readonly StringWriter console = new StringWriter();
        private static readonly TextWriter synchronizedConsole = TextWriter.Synchronized(console);

        private readonly Task<int> run;

        public string File { get; }

        public Client Client { get; }

        public Node(string objects, string sendAddress = "127.0.0.1", string file = null)
        {
            // A fresh temporary file name is used unless the caller passes a file.
            this.File = file ?? Path.Combine(Path.GetTempPath(), $"OscNode{Guid.NewGuid():N}.xml");

            // A null objects string writes nothing, so the program gets whatever file is already
            // at the path, or none.
            if (objects != null)
            {
                System.IO.File.WriteAllText(this.File, $"<Host><Sys />{objects}</Host>");
            }

            lock (synchronizedConsole)
            {
                console.GetStringBuilder().Clear();
            }

            Console.SetOut(synchronizedConsole);
            Environment.SetEnvironmentVariable("AHOY_PORT", AhoyPort.ToString());

            // Main's arguments are the file, the receive port, the send port and the send address.
            // Its int result becomes the exit code that Close and ExitCode return.
            this.run = Task.Run(() => Program.Main(new[] { this.File, ReceivePort.ToString(), SendPort.ToString(), sendAddress }));
            this.Client = new Client("127.0.0.1");
        }

        public static string Output
        {
            get
            {
                lock (synchronizedConsole)
                {
                    return console.ToString();
                }
            }
        }

        /// <summary>
        /// Waits until the node answers, and returns the messages it sent until then.
        /// </summary>
        public List<OscMessage> Ready()
        {
            // There are up to 50 tries of 200 ms each, about 10 s in all, and the loop stops early
            // if Main has already ended.
            for (int i = 0; i < 50 && this.run.IsCompleted == false; i++)
            {
                this.Client.Send("/version");

                List<OscMessage> messages = this.Client.Receive(message => message.Address == "/version", 200);

                if (messages.Any(message => message.Address == "/version"))
                {
                    return messages;
                }
            }

            throw new TimeoutException($"The node did not answer.\n{Output}");
        }

        /// <summary>
        /// Sends /sys/close and returns the program's exit code.
        /// </summary>
        public int Close()
        {
            // /sys/close is sent only to a node that is still running. The wait then allows 10 s
            // for Main to return.
            if (this.run.IsCompleted == false)
            {
                this.Client.Send("/sys/close");
            }

            Assert.True(this.run.Wait(10000), $"The program did not end.\n{Output}");

            return this.run.Result;
        }

        /// <summary>
        /// Used when the program ends by itself, because no close message is sent.
        /// </summary>
        public int ExitCode()
        {
            Assert.True(this.run.Wait(10000), $"The program did not end.\n{Output}");

            return this.run.Result;
        }

        /// <summary>
        /// The client socket is disposed even when Close's assertion throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Close();
            }
            finally
            {
                this.Client.Dispose();
            }
        }
    }

    /// <summary>
    /// An OSC client on one loopback address, listening at the node's send port.
    /// </summary>
    internal sealed class Client : IDisposable
    {
        private readonly UdpClient socket;

        public Client(string address)
        {
            // Binding to one loopback address at SendPort lets several clients share the port,
            // each receiving only what is sent to its own address.
            this.socket = new UdpClient(new IPEndPoint(IPAddress.Parse(address), Node.SendPort));
        }

        public void Send(string address, params object[] arguments) => this.Send(new OscMessage(address, arguments), Node.ReceivePort);

        public void Send(OscPacket packet, int port)
        {
            byte[] data = packet.ToByteArray();

            this.socket.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        /// <summary>
        /// The messages received, bundles opened, until one meets the condition or the time is up.
        /// </summary>
        public List<OscMessage> Receive(Func<OscMessage, bool> until, int milliseconds = 3000)
        {
            List<OscMessage> messages = new List<OscMessage>();
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);

            // The condition is checked before each receive. One bundle can add several messages at
            // once.
            while (DateTime.UtcNow < end && messages.Any(until) == false)
            {
                // The timeout is the remaining time, but at least 1 ms, because a ReceiveTimeout
                // of 0 would mean waiting forever.
                this.socket.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);

                try
                {
                    IPEndPoint from = null;
                    byte[] data = this.socket.Receive(ref from);

                    Open(OscPacket.Read(data, data.Length), messages);
                }
                catch (SocketException)
                {
                    // The timeout arrives as a SocketException and ends the wait with whatever has
                    // been collected.
                    break;
                }
            }

            return messages;
        }

        /// <summary>
        /// Sends a message and returns the first message that comes back, as address and arguments.
        /// </summary>
        public object[] Ask(string address, params object[] arguments)
        {
            this.Send(address, arguments);

            // The always-true condition stops after the first packet. If that packet is a bundle,
            // only its first message is used.
            OscMessage reply = this.Receive(message => true).FirstOrDefault();

            // The reply is flattened to its address followed by its arguments, for example {
            // "/tick/interval", 20 }. The result is null if nothing arrives within 3 s.
            return reply == null ? null : new object[] { reply.Address }.Concat(Enumerable.Range(0, reply.Count).Select(index => reply[index])).ToArray();
        }

        /// <summary>
        /// Nested bundles are opened recursively, so messages come out in the order they appear.
        /// </summary>
        private static void Open(OscPacket packet, List<OscMessage> messages)
        {
            if (packet is OscBundle bundle)
            {
                foreach (OscPacket item in bundle)
                {
                    Open(item, messages);
                }
            }
            else
            {
                messages.Add((OscMessage)packet);
            }
        }

        public void Dispose() => this.socket.Dispose();
    }
}
