/*
 * Exposes system commands at the fixed address /sys and turns them into events that the host
 * listens to. Loading, saving and binding do nothing, so the object carries no configuration of
 * its own. Close and Restart send a notice and flush it before raising their event, so the message
 * goes out before the host is released from Wait and shuts down. Save only raises Saving, and the
 * host does the actual write.
 */
using System;
using Rug;
using System.Linq;
using Rug.Osc;
using Rug.Osc.Connection;
using Rug.Osc.Reflection;
using Rug.Osc.Namespaces;
using System.Xml.Linq;
using Rug.Loading;
using System.Reflection;

namespace OscNode.Server
{
    [Name("Sys")]
    public class Sys : IObject, INamespaceObject, ILoadable
    {
        [OscMember(null, "")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Fixed address /sys, which Host.Bind looks up by this exact path.
        /// </summary>
        public Name Name { get; } = new Name("/sys", true);
        public string ThreadName { get; } = string.Empty;

        public Bounds2D Bounds { get; set; }

        public event EventHandler Closing;
		public event EventHandler Saving;
		public event EventHandler Restarting;

        public void Bind() { }
        public void Load(LoadContext context, XElement node) { }
        public void Save(LoadContext context, XElement element) { }
        public void Unbind()  { }

        public void State()
        {
            OscType.State(this);
        }

        [OscMethod(null, "")]
        public void ComPorts()
        {
            // Each port name becomes one string argument of the reply, so with two ports the
            // message carries two arguments and with none it carries no arguments.
            object[] ports = Helper.GetSerialPortNames().Select(portName => (object)portName).ToArray();

            OscConnection.Send(OscType.GetMemberAddress(this.GetType(), Name.OscAddress, MethodBase.GetCurrentMethod().Name), ports);
        }

        [OscMethod(null, "")]
        public void Close()
        {
            OscConnection.Send("/sys/restart", "Host is closing");
            OscConnection.Flush();

            this.Closing?.Invoke(this, EventArgs.Empty);
        }

        [OscMethod(null, "")]
        public void Restart()
        {
            OscConnection.Send("/sys/restart", "Host is restarting");
            OscConnection.Flush();

            this.Restarting?.Invoke(this, EventArgs.Empty);
        }

        [OscMethod(null, "")]
        public void Save()
        {
            this.Saving?.Invoke(this, EventArgs.Empty);
        }
    }
}
