// Stand-in written for this project for the maker's Rug.Osc.Connection library: connections, connection info and reporting.
using System;
using System.Net;
using Rug.Loading;

namespace Rug.Osc.Connection
{
    public enum ReportVerbosity
    {
        Critical,
        Terse,
        Normal,
    }

    public enum Direction
    {
        In,
        Out,
        Action,
    }

    public interface IReporter
    {
        ReportVerbosity ReportVerbosity { get; }

        void PrintDebug(string format, params object[] args);

        void PrintDebug(Direction direction, object source, string format, params object[] args);

        void PrintEmphasized(string format, params object[] args);

        void PrintEmphasized(Direction direction, object source, string format, params object[] args);

        void PrintError(string format, params object[] args);

        void PrintError(Direction direction, object source, string format, params object[] args);

        void PrintWarning(ReportVerbosity verbosity, string format, params object[] args);

        void PrintException(Exception exception, string format, params object[] args);

        void PrintOscPackets(Direction direction, params OscPacket[] packets);
    }

    /// <summary>
    /// Writes every report to the console, one line each.
    /// </summary>
    public class ConsoleReporter : IReporter
    {
        private readonly object syncLock = new object();

        public ReportVerbosity ReportVerbosity { get; } = ReportVerbosity.Normal;

        public void PrintDebug(string format, params object[] args) => this.Print(ConsoleColor.DarkGray, null, null, format, args);

        public void PrintDebug(Direction direction, object source, string format, params object[] args) => this.Print(ConsoleColor.DarkGray, direction, source, format, args);

        public void PrintEmphasized(string format, params object[] args) => this.Print(ConsoleColor.White, null, null, format, args);

        public void PrintEmphasized(Direction direction, object source, string format, params object[] args) => this.Print(ConsoleColor.White, direction, source, format, args);

        public void PrintError(string format, params object[] args) => this.Print(ConsoleColor.Red, null, null, format, args);

        public void PrintError(Direction direction, object source, string format, params object[] args) => this.Print(ConsoleColor.Red, direction, source, format, args);

        public void PrintWarning(ReportVerbosity verbosity, string format, params object[] args) => this.Print(ConsoleColor.Yellow, null, null, format, args);

        public void PrintException(Exception exception, string format, params object[] args) => this.Print(ConsoleColor.Red, null, null, $"{Format(format, args)} {exception.Message}");

        public void PrintOscPackets(Direction direction, params OscPacket[] packets)
        {
            foreach (OscPacket packet in packets)
            {
                this.Print(ConsoleColor.Gray, direction, null, packet.ToString());
            }
        }

        private static string Format(string format, object[] args) => args == null || args.Length == 0 ? format : string.Format(format, args);

        private void Print(ConsoleColor color, Direction? direction, object source, string format, params object[] args)
        {
            string prefix = (direction == null ? string.Empty : $"{direction} ") + (source == null ? string.Empty : $"{source}: ");

            lock (this.syncLock)
            {
                Console.ForegroundColor = color;
                Console.WriteLine(prefix + Format(format, args));
                Console.ResetColor();
            }
        }
    }

    public interface IOscConnectionInfo
    {
    }

    public interface IOscNetworkConnectionInfo : IOscConnectionInfo
    {
        string Descriptor { get; }

        IPAddress NetworkAdapterIPAddress { get; }

        IPAddress Address { get; }

        int SendPort { get; }

        int ReceivePort { get; }
    }

    public class NetworkConnectionInfo : IOscNetworkConnectionInfo
    {
        public string Descriptor { get; }

        public IPAddress NetworkAdapterIPAddress { get; }

        public IPAddress Address { get; }

        public int SendPort { get; }

        public int ReceivePort { get; }

        public NetworkConnectionInfo(string descriptor, IPAddress networkAdapterIPAddress, IPAddress address, int sendPort, int receivePort)
        {
            this.Descriptor = descriptor;
            this.NetworkAdapterIPAddress = networkAdapterIPAddress;
            this.Address = address;
            this.SendPort = sendPort;
            this.ReceivePort = receivePort;
        }

        public override string ToString() => $"{this.Descriptor} (Send: {this.Address}:{this.SendPort}, Receive: {this.NetworkAdapterIPAddress}:{this.ReceivePort})";
    }

    public interface IOscPacketReceiver
    {
        event OscPacketEvent PacketRecived;

        OscCommunicationStatistics Statistics { get; }
    }

    public interface IOscPacketSender
    {
        void Send(OscPacket packet);

        OscCommunicationStatistics Statistics { get; }
    }

    public interface IOscConnection
    {
        IOscConnectionInfo ConnectionInfo { get; }

        IOscAddressManager OscAddressManager { get; }

        bool PackageMessages { get; }

        IReporter Reporter { get; }

        void Connect();

        void Flush();

        void Send(string oscAddress, params object[] arguments);

        void Send(params OscPacket[] packets);
    }

    /// <summary>
    /// The connection of the calling thread: the one made current on it, else the default connection.
    /// </summary>
    public static class OscConnection
    {
        [ThreadStatic]
        private static IOscConnection current;

        public static IOscConnection DefaultConnection { get; set; }

        public static IOscConnection Current
        {
            get => current ?? DefaultConnection;
            set => current = value;
        }

        public static IReporter Reporter => Current.Reporter;

        public static IOscAddressManager OscAddressManager => Current.OscAddressManager;

        public static void Send(string oscAddress, params object[] arguments) => Current.Send(oscAddress, arguments);

        public static void Send(params OscPacket[] packets) => Current.Send(packets);

        public static void Flush() => Current.Flush();
    }

    /// <summary>
    /// The replies that objects send back.
    /// </summary>
    public static class OscMessages
    {
        public static OscMessage Error(string text) => new OscMessage("/error", text);

        public static OscMessage ObjectError(string address, string format, params object[] args) => new OscMessage("/error", address, args.Length == 0 ? format : string.Format(format, args));

        public static OscMessage TypeOf(string address, Type type) => new OscMessage("/typeOf", address, Loader.GetTypeName(type));
    }
}
