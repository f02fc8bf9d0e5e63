/*
 * Runs an OSC server on the configured receive port, with one session per remote endpoint plus a
 * broadcast session that is the default connection for outgoing messages. When the listener begins
 * a session context, the sender's session is found or created, made current and marked active.
 * When the context ends, output is flushed and the broadcast session becomes active again. A pump
 * thread started by Connect drops sessions idle for over 30 seconds and expunges the listener,
 * while each session pumps its own package queue on its own thread. Dispose stops the pump before
 * disposing sessions.
 */
using System;
using Rug;
using Rug.Osc;
using Rug.Osc.Connection;
using Rug.Osc.Packaging;
using System.Net;
using System.Threading;
using System.Collections.Generic;

namespace OscNode.Server
{
    public class ServerConnection : IOscConnection, IDisposable
    {
        /// <summary>
        /// The session whose context is open while a client's packets are processed; at all other
        /// times it is the broadcast session.
        /// </summary>
        private ServerSession activeSession;
        /// <summary>
        /// Aimed at the adapter address and receive port; it is the process default connection and
        /// carries every Send and Flush made on this class.
        /// </summary>
        private ServerSession broadcast;
        private readonly uint serverIdentifier;
        private readonly int receivePort;
        private readonly IReporter reporter;
        private int sendPort;

        private Thread thread;
        /// <summary>
        /// Set by Dispose; the pump loop checks it once per pass.
        /// </summary>
        private bool closing;

        public OscPackageListener OscPackageListener { get; }

        public IOscNetworkConnectionInfo ConnectionInfo { get; private set; }

        IOscConnectionInfo IOscConnection.ConnectionInfo => ConnectionInfo;

        public IOscAddressManager OscAddressManager => OscPackageListener.OscAddressManager;

        public bool PackageMessages => false;

        public IReporter Reporter => reporter;

        /// <summary>
        /// Client sessions keyed by remote endpoint; created, expired and made active under
        /// sessionSync.
        /// </summary>
        private Dictionary<IPEndPoint, ServerSession> sessions = new Dictionary<IPEndPoint, ServerSession>();

        /// <summary>
        /// sessionSync guards the session table and switching of the active session; syncObject
        /// serialises sends and flushes on the broadcast session.
        /// </summary>
        private object sessionSync = new object();
        private object syncObject = new object();

        public ServerConnection(IReporter reporter, IOscNetworkConnectionInfo info)
        {
            ConnectionInfo = info;

            this.reporter = reporter;

            sendPort = ConnectionInfo.SendPort;

            OscPackageListener = new OscPackageListener(ConnectionInfo.ReceivePort);

            OscPackageListener.PacketReceived += Listener_PacketReceived;
            OscPackageListener.BeginSessionContext += Listener_BeginSessionContext;
            OscPackageListener.PackageConfirmed += Listener_PackageConfirmed;
            OscPackageListener.EndSessionContext += Listener_EndSessionContext;
            OscPackageListener.PackageExpired += Listener_PackageExpired;
            OscPackageListener.InnerExceptionThrown += Listener_InnerExceptionThrown;
            OscPackageListener.UnknownAddress += Listener_UnknownAddress;
            
            broadcast = new ServerSession("broadcast", serverIdentifier, this, PackageMessages, new IPEndPoint(ConnectionInfo.NetworkAdapterIPAddress, ConnectionInfo.ReceivePort), ConnectionInfo);

            // Set during construction, so messages sent through OscConnection before Connect
            // already target the broadcast session.
            OscConnection.DefaultConnection = broadcast;

            reporter.PrintEmphasized($"Created server: {ConnectionInfo}");

            activeSession = broadcast;

            // A "/$pack" message carrying a package id is passed to the listener's packet filter
            // in OnPacketMessage.
            OscPackageListener.Attach("/$pack", OnPacketMessage);
        }

        private void Listener_PackageExpired(object sender, EventArgs e)
        {
            Reporter.PrintDebug("Package expired.");
        }

        public void Connect()
        {
            // The listener and broadcast session connect first; only then does the pump thread
            // start expiring sessions and expunging the listener.
            OscPackageListener.Connect();
            broadcast.Connect();

            thread = new Thread(MessagePump) { Name = $"Server Connection {ConnectionInfo}" };
            thread.Start();
        }

        private void MessagePump()
        {
            List<ServerSession> clear = new List<ServerSession>();

            var sessionTimeout = new TimeSpan(0, 0, 30);

            while (closing == false)
            {
                // Worked case: at t = 100 s the threshold is 70 s, so an inactive session last
                // heard from at 65 s expires, while one heard from at 75 s survives.
                var threshold = DateTime.UtcNow.Subtract(sessionTimeout);
                
                lock (sessionSync)
                {
                    // Expired sessions are collected first and removed afterwards, because the
                    // dictionary cannot change while it is being enumerated; the list is reused
                    // and cleared each pass.
                    foreach (var session in sessions.Values)
                    {
                        if (session.HasExpired(ref threshold))
                        {
                            clear.Add(session);
                        }
                    }

                    foreach (var session in clear)
                    {
                        Reporter.PrintDebug($"Session {session.IPEndPoint} expired");
                        sessions.Remove(session.IPEndPoint);
                        // Disposing a session stops its pump thread and detaches its "/$pack"
                        // handler.
                        session.Dispose();
                    }

                    clear.Clear();
                }

                OscPackageListener.Expunge();

                // The timed wait paces the loop at about one pass every 100 ms.
                thread.Join(100);
            }            
        }

        public void Dispose()
        {
            // Setting closing before the join lets the pump leave its loop after its current pass,
            // so the join below returns.
            closing = true;

            OscPackageListener?.Dispose();

            // thread is null when Connect was never called.
            thread?.Join();

            foreach (var session in sessions.Values)
            {
                session.Dispose();
            }

            broadcast?.Dispose();
        }

        public void Flush()
        {
            lock (syncObject)
            {
                broadcast.Flush();
            }
        }

        public void Send(string oscAddress, params object[] arguments)
        {
            Send(new OscMessage(oscAddress, arguments));
        }

        public void Send(params OscPacket[] packets)
        {            
            lock (syncObject)
            {                
                // Every send here goes to the broadcast session; client sessions are reached
                // through OscConnection.Current while their context is open.
                broadcast.Send(packets);                
            }
        }

        void Listener_BeginSessionContext(IPEndPoint ipEndPoint)
        {
            lock (sessionSync)
            {
                ServerSession session;
                Reporter.PrintDebug(Direction.In, ipEndPoint,"Acquire session {0}", ipEndPoint);

                if (sessions.TryGetValue(ipEndPoint, out session) == false)
                {
                    Reporter.PrintDebug(Direction.In, ipEndPoint, "Create session {0}", ipEndPoint);
                    // A new client session takes its identifier from the low 32 bits of the
                    // current tick count and packages its messages. Its connection info is built
                    // from the client's address with the server's send and receive ports. It is
                    // connected as soon as it is stored.
                    session = new ServerSession("client connection", (uint)(DateTime.Now.Ticks & 0xffffffff), this, true,  ipEndPoint, new NetworkConnectionInfo(string.Format("Session for {0}", ipEndPoint), ConnectionInfo.NetworkAdapterIPAddress, ipEndPoint.Address, ConnectionInfo.SendPort, ConnectionInfo.ReceivePort));
                    sessions.Add(ipEndPoint, session);
                    session.Connect();
                }

                // Making the session current refreshes its last-message time and marks it active,
                // which keeps the pump from expiring it until the context ends.
                activeSession = session;
                activeSession.MakeCurrent();
            }
        }

        void Listener_EndSessionContext(IPEndPoint ipEndPoint)
        {
            lock (sessionSync)
            {
                try
                {
                    // Flush runs before Release, while this session is still the current
                    // connection; an exception here is reported, and the active session may then
                    // stay on the client.
                    OscConnection.Flush();
                    activeSession.Release();
                    activeSession = broadcast;

                    Reporter.PrintDebug(Direction.In, ipEndPoint, "Released session {0}", ipEndPoint);
                }
                catch (Exception e)
                {
                    Reporter.PrintException(e, "Error while releasing session {0}", ipEndPoint);
                }
            }
        }

        private void Listener_InnerExceptionThrown(Exception exception)
        {
            Reporter.PrintException(exception, "Exception thrown in the listener thread.");
        }

        private void Listener_PackageConfirmed(ulong id)
        {
            // The endpoint printed is that of whichever session is active when the confirmation
            // arrives.
            Reporter.PrintDebug("Packet confirmed {0} ({1})", id, activeSession.IPEndPoint);
        }

        private void Listener_PacketProcessed(OscPacket packet)
        {
            Flush();
        }

        private void Listener_PacketReceived(OscPacket packet)
        {            
            reporter.PrintOscPackets(Direction.In, packet);
        }

        private void Listener_UnknownAddress(object sender, UnknownAddressEventArgs e)
        {            
        }

        private void OnPacketMessage(OscMessage message)
        {
            // Only a message with exactly one 64-bit integer argument is used; the signed value is
            // reinterpreted as an unsigned package id, so -1 becomes 18446744073709551615.
            if (message.Count != 1)
                return;

            if (message[0] is long == false)
                return;
            
            var packageID = (ulong)(long)message[0];

            OscPackageListener.FilterPacket(packageID, 10f);
        }

        private void PackageBuilder_BundleComplete(ulong identifier, OscBundle oscBundle)
        {
            broadcast.Send(oscBundle);
        }

        private void Sender_PacketSent(OscPacket packet)
        {
            reporter.PrintOscPackets(Direction.Out, packet);
        }

        /// <summary>
        /// One outgoing channel to a single endpoint: messages are added to a package queue, and a
        /// thread started by Connect pumps that queue every 100 ms until Dispose sets the exit
        /// flag. Every session attaches its own "/$pack" handler to the shared address manager, and
        /// only the session whose context is active answers it.
        /// </summary>
        private class ServerSession : IOscConnection, IDisposable
        {
            public IPEndPoint IPEndPoint { get; private set; }

            public string Name { get; set; }

            public System.Net.IPAddress Address { get { return ConnectionInfo.Address; } }

            public IOscConnection HostConnection { get; private set; }

            public IOscNetworkConnectionInfo ConnectionInfo { get; private set; }

            IOscConnectionInfo IOscConnection.ConnectionInfo => ConnectionInfo;

            public IOscAddressManager OscAddressManager => HostConnection.OscAddressManager;

            public bool PackageMessages { get; private set; }

            public IReporter Reporter => HostConnection.Reporter;

            private readonly OscPackageQueue oscPackageQueue;
            private bool isActiveContext;
            private ManualResetEvent pumpThreadExitFlag = new ManualResetEvent(false);
            private DateTime lastMessage;            
            private Thread thread;

            public override string ToString()
            {
                return Name;
            }

            public ServerSession(string connectionName, uint identifier, ServerConnection hostConnection, bool packageMessages, IPEndPoint ipEndPoint, IOscNetworkConnectionInfo connectionInfo)
            {
                Name = connectionName;
                HostConnection = hostConnection;
                IPEndPoint = ipEndPoint;
                ConnectionInfo = connectionInfo;
                this.lastMessage = DateTime.UtcNow;
                this.PackageMessages = packageMessages;

                // The queue sends from the adapter address on local port 0 to the session's
                // address and send port, and is tied to the host's listener.
                oscPackageQueue = new OscPackageQueue(identifier, ConnectionInfo.NetworkAdapterIPAddress, 0, this.Address, ConnectionInfo.SendPort, hostConnection.OscPackageListener);
                // Group is only the starting mode; the first "/$pack" handled while active
                // switches it to Single when this session packages messages.
                oscPackageQueue.Mode = OscPackageBuilderMode.Group;
                oscPackageQueue.PacketTransmitted += OscPackageQueue_PacketTransmitted;
                oscPackageQueue.BundleComplete += OscPackageQueue_BundleComplete;

                OscAddressManager.Attach("/$pack", OnPacketMessage);

                // The thread is created here but only started by Connect.
                thread = new Thread(PumpQueue) { Name = "Server Session " + ConnectionInfo.ToString() };
            }

            private void OscPackageQueue_BundleComplete(ulong packageID, OscBundle bundle)
            {
                // Bundles are printed unless verbosity is Terse and the queue is in Single mode;
                // in Terse mode each transmitted packet is printed instead.
                if (Reporter.ReportVerbosity != ReportVerbosity.Terse || oscPackageQueue.Mode != OscPackageBuilderMode.Single)
                {
                    Reporter.PrintOscPackets(Direction.Out, bundle);
                }
            }

            private void OscPackageQueue_PacketTransmitted(OscPacket packet)
            {
                if (Reporter.ReportVerbosity == ReportVerbosity.Terse)
                {
                    Reporter.PrintOscPackets(Direction.Out, packet);
                }
            }

            private void OnPacketMessage(OscMessage message)
            {                
                // Every session's handler sees each "/$pack" message, so only the active session
                // replies.
                if (this.isActiveContext == false)
                    return;

                oscPackageQueue.Mode = this.PackageMessages ? OscPackageBuilderMode.Single : OscPackageBuilderMode.Group;

                if (message.Count != 1)
                    return;

                if (message[0] is long == false)
                    return;

                var packageID = (ulong)(long)message[0];

                oscPackageQueue.SendPacketReturnMessage(packageID);
            }

            public void Close()
            {
                oscPackageQueue.Close();
            }

            public void Connect()
            {
                oscPackageQueue.Connect();
                thread.Start();
            }

            public void Dispose()
            {
                pumpThreadExitFlag.Set();                

                // IsAlive is false for a session that was never connected, so no join is attempted
                // then.
                if (thread.IsAlive)
                    thread.Join();
                
                OscAddressManager.Detach("/$pack", OnPacketMessage);

                oscPackageQueue.Dispose();
            }

            public void Flush()
            {
                oscPackageQueue.Flush();
            }

            public bool HasExpired(ref DateTime threshold)
            {
                // An active session never expires, however old its last message is.
                if (isActiveContext)
                    return false;

                return this.lastMessage < threshold;
            }

            public void MakeCurrent()
            {
                this.Refresh();
                OscConnection.Current = this;
                isActiveContext = true;
            }

            public void Refresh()
            {
                this.lastMessage = DateTime.UtcNow;
            }

            public void Release()
            {
                // Current goes back to the host connection, not to the broadcast session.
                OscConnection.Current = HostConnection;
                isActiveContext = false;
            }

            public void Send(string oscAddress, params object[] arguments)
            {
                oscPackageQueue.Add(new OscMessage(oscAddress, arguments));
            }

            public void Send(params OscPacket[] packet)
            {
                oscPackageQueue.Add(packet);
            }

            private void PumpQueue()
            {
                do
                {
                    // The queue is pumped at least once; WaitOne returns false after each 100 ms
                    // timeout and true once the exit flag is set, which ends the loop.
                    oscPackageQueue.Pump();
                }
                while (pumpThreadExitFlag.WaitOne(100) == false);
            }
        }
    }
}
