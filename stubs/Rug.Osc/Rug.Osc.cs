// Stand-in written for this project for the maker's Rug.Osc library: OSC 1.0 packets, their text form, address patterns, dispatch, UDP and SLIP serial.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Rug.Osc.Connection;

namespace Rug.Osc
{
    public delegate void OscPacketEvent(OscPacket packet);

    public class OscCommunicationStatistics
    {
    }

    public class UnknownAddressEventArgs : EventArgs
    {
        public UnknownAddressEventArgs(string address)
        {
            this.Address = address;
        }

        public string Address { get; }
    }

    /// <summary>An OSC 1.0 message or bundle.</summary>
    public abstract class OscPacket
    {
        public abstract byte[] ToByteArray();

        public static OscPacket Read(byte[] data, int count)
        {
            if (count == 0 || count % 4 != 0)
            {
                throw new FormatException($"An OSC packet must be a non-empty multiple of 4 bytes, not {count}.");
            }

            OscReader reader = new OscReader(data, count);

            return data[0] == (byte)'#' ? ReadBundle(reader) : ReadMessage(reader);
        }

        /// <summary>
        /// Only the text form of a message is parsed here, through OscMessage.Parse. Bundle text,
        /// such as the "#bundle" form that OscBundle.ToString writes, fails the address check and
        /// gives false. Rug.Osc's packet parser also reads bundles.
        /// </summary>
        public static bool TryParse(string text, out OscPacket packet)
        {
            packet = OscMessage.Parse(text);

            return packet != null;
        }

        private static OscBundle ReadBundle(OscReader reader)
        {
            if (reader.String() != "#bundle")
            {
                throw new FormatException("A packet starting with '#' must be a bundle.");
            }

            // The bundle time tag is kept as a plain ulong in this stub, while Rug.Osc wraps it in
            // its own time tag type.
            ulong timeTag = (ulong)reader.Int64();
            List<OscPacket> packets = new List<OscPacket>();

            while (reader.AtEnd == false)
            {
                byte[] element = reader.Bytes(reader.Int32());

                packets.Add(Read(element, element.Length));
            }

            return new OscBundle(timeTag, packets.ToArray());
        }

        private static OscMessage ReadMessage(OscReader reader)
        {
            string address = reader.String();
            string typeTags = reader.AtEnd == true ? "," : reader.String();

            if (address.StartsWith("/") == false || typeTags.StartsWith(",") == false)
            {
                throw new FormatException($"\"{address}\" \"{typeTags}\" is not an OSC address and type tag string.");
            }

            // Only the type tags i, f, h, d, s, b, T and F are read here, and any other tag throws
            // FormatException; Rug.Osc also reads tags such as t (time tag), c (character), r
            // (colour), m (MIDI), N (nil) and I (impulse), and this stub has no types for those
            // values.
            object[] arguments = typeTags.Substring(1).Select(tag => tag switch
            {
                'i' => (object)reader.Int32(),
                'f' => BitConverter.Int32BitsToSingle(reader.Int32()),
                'h' => reader.Int64(),
                'd' => BitConverter.Int64BitsToDouble(reader.Int64()),
                's' => reader.String(),
                'b' => reader.Bytes(reader.Int32()),
                'T' => true,
                'F' => false,
                _ => throw new FormatException($"Unknown OSC type tag '{tag}'."),
            }).ToArray();

            if (reader.AtEnd == false)
            {
                throw new FormatException($"Unexpected bytes after the arguments of \"{address}\".");
            }

            return new OscMessage(address, arguments);
        }
    }

    /// <summary>Reads big-endian, 4-byte aligned OSC values.</summary>
    internal class OscReader
    {
        private readonly byte[] data;

        private readonly int end;

        private int position;

        public OscReader(byte[] data, int end)
        {
            this.data = data;
            this.end = end;
        }

        public bool AtEnd => this.position == this.end;

        public int Int32() => IPAddress.NetworkToHostOrder(BitConverter.ToInt32(this.Bytes(4), 0));

        public long Int64() => IPAddress.NetworkToHostOrder(BitConverter.ToInt64(this.Bytes(8), 0));

        public string String()
        {
            int terminator = Array.IndexOf(this.data, (byte)0, this.position, this.end - this.position);

            if (terminator < 0)
            {
                throw new FormatException("OSC string is not null-terminated.");
            }

            return Encoding.UTF8.GetString(this.Bytes(terminator - this.position, 1));
        }

        /// <summary>Reads count bytes, then skips extra bytes and the padding to the next multiple of 4.</summary>
        public byte[] Bytes(int count, int extra = 0)
        {
            int skip = count + extra + OscWriter.Padding(count + extra);

            if (count < 0 || skip > this.end - this.position)
            {
                throw new FormatException("OSC packet is truncated.");
            }

            byte[] bytes = new byte[count];
            Array.Copy(this.data, this.position, bytes, 0, count);
            this.position += skip;

            return bytes;
        }
    }

    /// <summary>Writes big-endian, 4-byte aligned OSC values.</summary>
    internal class OscWriter
    {
        private readonly MemoryStream stream = new MemoryStream();

        public static int Padding(int length) => (4 - length % 4) % 4;

        public void Write(int value) => this.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)), false);

        public void Write(long value) => this.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)), false);

        public void Write(string value) => this.Write(Encoding.UTF8.GetBytes(value + "\0"), false);

        public void Write(byte[] bytes, bool sized)
        {
            if (sized == true)
            {
                this.Write(bytes.Length);
            }

            this.stream.Write(bytes, 0, bytes.Length);
            this.stream.Write(new byte[Padding(bytes.Length)], 0, Padding(bytes.Length));
        }

        public byte[] ToArray() => this.stream.ToArray();
    }

    public class OscMessage : OscPacket
    {
        private static readonly Regex ArgumentPattern = new Regex(@"\G\s*(?:""((?:[^""\\]|\\.)*)""|([^,""\s]+))\s*(,|\z)", RegexOptions.Singleline);

        private readonly object[] arguments;

        public OscMessage(string address, params object[] arguments)
        {
            this.Address = address;
            this.arguments = arguments ?? new object[0];
        }

        public string Address { get; }

        public int Count => this.arguments.Length;

        public object this[int index] => this.arguments[index];

        public override byte[] ToByteArray()
        {
            OscWriter writer = new OscWriter();
            string typeTags = string.Concat(this.arguments.Select(argument => argument switch
            {
                int => "i",
                float => "f",
                string => "s",
                byte[] => "b",
                long => "h",
                double => "d",
                bool value => value == true ? "T" : "F",
                _ => throw new ArgumentException($"OSC message \"{this.Address}\" has an argument of unsupported type {argument?.GetType().Name ?? "null"}."),
            }));

            writer.Write(this.Address);
            writer.Write("," + typeTags);

            foreach (object argument in this.arguments)
            {
                switch (argument)
                {
                    case int value: writer.Write(value); break;
                    case float value: writer.Write(BitConverter.SingleToInt32Bits(value)); break;
                    case string value: writer.Write(value); break;
                    case byte[] value: writer.Write(value, true); break;
                    case long value: writer.Write(value); break;
                    case double value: writer.Write(BitConverter.DoubleToInt64Bits(value)); break;
                }
            }

            return writer.ToArray();
        }

        public override string ToString() => this.arguments.Length == 0 ? this.Address : $"{this.Address} {string.Join(", ", this.arguments.Select(Format))}";

        /// <summary>Reads the text form; null when it is not a valid message.</summary>
        internal static OscMessage Parse(string text)
        {
            text = text?.Trim() ?? string.Empty;

            int split = text.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
            string address = split < 0 ? text : text.Substring(0, split);
            string rest = split < 0 ? string.Empty : text.Substring(split);
            List<object> arguments = new List<object>();

            if (OscAddress.IsValidAddressPattern(address) == false)
            {
                return null;
            }

            for (int position = 0; position < rest.Length;)
            {
                Match match = ArgumentPattern.Match(rest, position);
                object argument = match.Success == false ? null
                    : match.Groups[1].Success == true ? Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1", RegexOptions.Singleline)
                    : ParseWord(match.Groups[2].Value);

                position = match.Index + match.Length;

                if (argument == null || (match.Groups[3].Value == "," && position == rest.Length))
                {
                    return null; // not an argument, or a trailing comma
                }

                arguments.Add(argument);
            }

            return new OscMessage(address, arguments.ToArray());
        }

        private static object ParseWord(string word)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            string number = word.Substring(0, word.Length - 1);
            char suffix = char.ToLowerInvariant(word[word.Length - 1]);

            return bool.TryParse(word, out bool boolValue) == true ? boolValue
                : int.TryParse(word, NumberStyles.AllowLeadingSign, invariant, out int intValue) == true ? intValue
                : suffix == 'l' && long.TryParse(number, NumberStyles.AllowLeadingSign, invariant, out long longValue) == true ? longValue
                : suffix == 'd' && double.TryParse(number, NumberStyles.Float, invariant, out double doubleValue) == true ? doubleValue
                : float.TryParse(word, NumberStyles.Float, invariant, out float floatValue) == true ? floatValue
                : (object)null;
        }

        private static string Format(object argument)
        {
            switch (argument)
            {
                case float value:
                    string text = value.ToString("R", CultureInfo.InvariantCulture);
                    return text.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? text + ".0" : text;
                case double value:
                    return value.ToString("R", CultureInfo.InvariantCulture) + "d";
                case long value:
                    return value.ToString(CultureInfo.InvariantCulture) + "L";
                case int value:
                    return value.ToString(CultureInfo.InvariantCulture);
                case bool value:
                    return value == true ? "true" : "false";
                case string value:
                    return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                case byte[] value:
                    return "0x" + Convert.ToHexString(value);
                default:
                    return argument?.ToString() ?? "null";
            }
        }
    }

    public class OscBundle : OscPacket, IEnumerable<OscPacket>
    {
        private readonly OscPacket[] packets;

        public OscBundle(ulong timeTag, params OscPacket[] packets)
        {
            this.TimeTag = timeTag;
            this.packets = packets ?? new OscPacket[0];
        }

        public ulong TimeTag { get; }

        public IEnumerator<OscPacket> GetEnumerator() => ((IEnumerable<OscPacket>)this.packets).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        public override byte[] ToByteArray()
        {
            OscWriter writer = new OscWriter();

            writer.Write("#bundle");
            writer.Write((long)this.TimeTag);

            foreach (OscPacket packet in this.packets)
            {
                writer.Write(packet.ToByteArray(), true);
            }

            return writer.ToArray();
        }

        public override string ToString() => $"#bundle {this.TimeTag} {{ {string.Join("; ", this.packets.Select(packet => packet.ToString()))}{(this.packets.Length > 0 ? " " : string.Empty)}}}";
    }

    public static class OscAddress
    {
        private static readonly Regex ValidPattern = new Regex(@"\A/(?:[^\s#\[\]{},]|\[[^\s#\[\]{},]*\]|\{[^\s#\[\]{}]*\})*\z");

        private static readonly Regex PatternPart = new Regex(@"\[(!?)([^\]]*)\]|\{([^}]*)\}|.", RegexOptions.Singleline);

        private static readonly char[] PatternChars = { '*', '?', '[', '{' };

        private static readonly ConcurrentDictionary<string, Regex> Patterns = new ConcurrentDictionary<string, Regex>();

        public static bool IsValidAddressPattern(string address) => address != null && ValidPattern.IsMatch(address);

        public static bool IsMatch(string pattern, string address)
        {
            if (pattern == null || address == null)
            {
                return false;
            }

            if (IsLiteral(pattern) == true)
            {
                return pattern == address;
            }

            return IsValidAddressPattern(pattern) == true && Patterns.GetOrAdd(pattern, ToRegex).IsMatch(address);
        }

        internal static bool IsLiteral(string address) => address.IndexOfAny(PatternChars) < 0;

        private static Regex ToRegex(string pattern)
        {
            string regex = PatternPart.Replace(pattern, part =>
            {
                string set = part.Groups[2].Value.Replace(@"\", @"\\").Replace("^", @"\^").Replace("[", @"\[");
                bool negated = part.Groups[1].Value == "!";

                return part.Value switch
                {
                    "*" => "[^/]*",
                    "?" => "[^/]",
                    _ when part.Groups[2].Success == true && set.Length == 0 => negated == true ? "[^/]" : "(?!)",
                    _ when part.Groups[2].Success == true => negated == true ? $"(?!/)[^{set}]" : $"[{set}]",
                    _ when part.Groups[3].Success == true => $"(?:{string.Join("|", part.Groups[3].Value.Split(',').Select(Regex.Escape))})",
                    _ => Regex.Escape(part.Value),
                };
            });

            return new Regex($@"\A{regex}\z", RegexOptions.CultureInvariant);
        }
    }

    public interface IOscAddressManager
    {
        void Attach(string address, Action<OscMessage> handler);

        void Detach(string address, Action<OscMessage> handler);

        void Invoke(OscPacket packet);

        event EventHandler<UnknownAddressEventArgs> UnknownAddress;
    }

    /// <summary>Calls the handlers attached to the addresses that a message's address pattern matches.</summary>
    public class OscAddressManager : IOscAddressManager
    {
        private readonly object syncLock = new object();

        private readonly Dictionary<string, Action<OscMessage>> handlers = new Dictionary<string, Action<OscMessage>>();

        public event EventHandler<UnknownAddressEventArgs> UnknownAddress;

        public void Attach(string address, Action<OscMessage> handler)
        {
            lock (this.syncLock)
            {
                this.handlers[address] = this.handlers.GetValueOrDefault(address) + handler;
            }
        }

        public void Detach(string address, Action<OscMessage> handler)
        {
            lock (this.syncLock)
            {
                if (address != null && this.handlers.TryGetValue(address, out Action<OscMessage> existing) == true)
                {
                    Action<OscMessage> remaining = existing - handler;

                    if (remaining == null)
                    {
                        this.handlers.Remove(address);
                    }
                    else
                    {
                        this.handlers[address] = remaining;
                    }
                }
            }
        }

        public void Invoke(OscPacket packet)
        {
            if (packet is OscBundle bundle)
            {
                foreach (OscPacket inner in bundle)
                {
                    this.Invoke(inner);
                }
            }
            else if (packet is OscMessage message)
            {
                Action<OscMessage>[] matched;

                lock (this.syncLock)
                {
                    matched = OscAddress.IsLiteral(message.Address) == true
                        ? this.handlers.TryGetValue(message.Address, out Action<OscMessage> handler) == true ? new[] { handler } : new Action<OscMessage>[0]
                        : this.handlers.Where(pair => OscAddress.IsMatch(message.Address, pair.Key)).Select(pair => pair.Value).ToArray();
                }

                if (matched.Length == 0)
                {
                    this.UnknownAddress?.Invoke(this, new UnknownAddressEventArgs(message.Address));
                }

                foreach (Action<OscMessage> handler in matched)
                {
                    handler(message);
                }
            }
        }
    }

    /// <summary>Sends OSC packets as UDP datagrams.</summary>
    public class OscSender : IDisposable
    {
        private readonly IPEndPoint endPoint;

        private UdpClient client;

        public OscSender(IPAddress address, int port)
        {
            this.endPoint = new IPEndPoint(address, port);
        }

        public void Connect()
        {
            this.client = new UdpClient(this.endPoint.AddressFamily) { EnableBroadcast = true };
            this.client.Connect(this.endPoint);
        }

        public void Send(OscPacket packet)
        {
            byte[] bytes = packet.ToByteArray();

            (this.client ?? throw new InvalidOperationException("OscSender is not connected.")).Send(bytes, bytes.Length);
        }

        public void Dispose()
        {
            this.client?.Close();
            this.client = null;
        }
    }

    /// <summary>Receives OSC packets as UDP datagrams on a background thread.</summary>
    public class OscListener : IDisposable
    {
        private readonly IPEndPoint endPoint;

        private volatile UdpClient client;

        private Thread thread;

        public OscListener(IPAddress address, int port)
        {
            this.endPoint = new IPEndPoint(address, port);
        }

        public event OscPacketEvent PacketReceived;

        public OscAddressManager OscAddressManager { get; } = new OscAddressManager();

        public void Connect()
        {
            this.client = new UdpClient(this.endPoint);
            this.thread = new Thread(this.Receive) { IsBackground = true, Name = $"OscListener {this.endPoint}" };
            this.thread.Start(this.client);
        }

        public void Dispose()
        {
            this.client?.Close();
            this.client = null;

            if (this.thread != null && this.thread != Thread.CurrentThread)
            {
                this.thread.Join();
            }

            this.thread = null;
        }

        private void Receive(object state)
        {
            UdpClient client = (UdpClient)state;
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);

            while (this.client == client)
            {
                try
                {
                    byte[] data = client.Receive(ref remote);
                    OscPacket packet = OscPacket.Read(data, data.Length);

                    this.PacketReceived?.Invoke(packet);
                    this.OscAddressManager.Invoke(packet);
                }
                catch (Exception)
                {
                    // closed by Dispose, a malformed datagram, or a handler that failed
                }
            }
        }
    }

    /// <summary>Sends and receives SLIP-framed (RFC 1055) OSC packets over a serial port.</summary>
    public class OscSerial : IOscPacketReceiver, IOscPacketSender, IDisposable
    {
        private const byte End = 0xC0, Esc = 0xDB, EscEnd = 0xDC, EscEsc = 0xDD;

        private readonly SerialPort port;

        private readonly object sendLock = new object();

        private Thread thread;

        private volatile bool closing;

        public OscSerial(string portName, int baudRate, bool rtsCts, Parity parity, int dataBits, StopBits stopBits, int bufferSize, int timeout)
        {
            this.port = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
            {
                Handshake = rtsCts == true ? Handshake.RequestToSend : Handshake.None,
                ReadTimeout = timeout,
                WriteTimeout = timeout,
                ReadBufferSize = bufferSize,
                WriteBufferSize = bufferSize,
            };
        }

        public event OscPacketEvent PacketRecived;

        /// <summary>
        /// In this stub the statistics class has no members, and nothing in this class ever updates
        /// it, so it counts no traffic. Rug.Osc's communication statistics keep counters of packets
        /// and bytes.
        /// </summary>
        public OscCommunicationStatistics Statistics { get; } = new OscCommunicationStatistics();

        public void Connect()
        {
            this.closing = false;
            this.port.Open();
            this.thread = new Thread(this.Receive) { IsBackground = true, Name = $"OscSerial {this.port.PortName}" };
            this.thread.Start();
        }

        public void Send(OscPacket packet)
        {
            List<byte> frame = new List<byte> { End };

            foreach (byte b in packet.ToByteArray())
            {
                frame.AddRange(b == End ? new[] { Esc, EscEnd } : b == Esc ? new[] { Esc, EscEsc } : new[] { b });
            }

            frame.Add(End);

            lock (this.sendLock)
            {
                this.port.Write(frame.ToArray(), 0, frame.Count);
            }
        }

        public void Dispose()
        {
            this.closing = true;
            this.port.Close();

            if (this.thread != null && this.thread != Thread.CurrentThread)
            {
                this.thread.Join();
            }

            this.thread = null;
        }

        private void Receive()
        {
            Stream stream = this.port.BaseStream;
            byte[] buffer = new byte[4096];
            List<byte> frame = new List<byte>();
            bool escaped = false;

            while (this.closing == false)
            {
                int count;

                try
                {
                    count = stream.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return; // the port was closed
                }

                for (int i = 0; i < count; i++)
                {
                    byte b = buffer[i];

                    if (b == End && frame.Count > 0)
                    {
                        this.Dispatch(frame.ToArray());
                        frame.Clear();
                    }
                    else if (b != End && b != Esc)
                    {
                        frame.Add(escaped == true && b == EscEnd ? End : escaped == true && b == EscEsc ? Esc : b);
                    }

                    escaped = b == Esc;
                }
            }
        }

        private void Dispatch(byte[] frame)
        {
            try
            {
                this.PacketRecived?.Invoke(OscPacket.Read(frame, frame.Length));
            }
            catch (Exception)
            {
                // a malformed frame, or a handler that failed: keep reading
            }
        }
    }
}
