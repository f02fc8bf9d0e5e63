/*
 * Drives pulse-driven objects from a dedicated thread. Bind starts a loop that raises Pulse with
 * the seconds since the previous pass, flushes the connection and then waits Interval
 * milliseconds. Unbind clears all handlers, asks the loop to stop and waits up to one second for
 * it.
 */
using System;
using System.Linq;
using Rug.Osc;
using Rug.Osc.Connection;
using Rug.Osc.Reflection;
using Rug.Osc.Namespaces;
using Rug.Loading;

namespace OscNode.Server
{
    [Name("Tick")]
    public class Tick : ObjectBase, IPulse, IObject, INamespaceObject, ILoadable
    {
        [OscMember(null, "")]
        public int Interval
        {
            get; set;
        } = 0;

        private bool shouldExit;

        private System.Threading.Thread thread;

        private IOscConnection connection;

        public float DeltaTime { get; private set; }

        public event PulseEvent Pulse;

        public override void Bind()
        {
            this.shouldExit = false;

            this.ThreadName = this.Name.OscAddress;


            // Captured on the binding thread and reassigned at the start of TimeLoop, so handlers
            // run on the worker thread use the same current connection.
            this.connection = OscConnection.Current;

            this.thread = new System.Threading.Thread(TimeLoop);
            this.thread.Name = ThreadName;
            this.thread.Start();
        }

        public override void Unbind()
        {
            this.Pulse = null;
            this.shouldExit = true;

            this.thread?.Join(1000);
        }
        
        private void TimeLoop()
        {
            OscConnection.Current = this.connection;

            DateTime previous = DateTime.Now;

            while (this.shouldExit == false)
            {
                DateTime now = DateTime.Now;

                // For example, passes 20 ms apart give a DeltaTime of 0.02; the first pass is
                // close to 0.
                this.DeltaTime = (float)(now - previous).TotalSeconds;

                previous = now;

                if (Enabled == true)
                {
                    this.Pulse?.Invoke(this.DeltaTime);

                    OscConnection.Flush();
                }

                // Joining its own thread cannot complete, so this pauses for Interval
                // milliseconds; with the default of 0 the loop goes round again at once.
                this.thread.Join(this.Interval);
            }
        }
    }
}
