/*
 * On each pulse of a bound timing source, picks one entry of Scripts at random and dispatches an
 * argument-less OSC message to that address through the current address manager. Bind and Unbind
 * attach and detach Run on the bound source's Pulse event.
 */
using System;
using Rug.Osc;
using Rug.Osc.Connection;
using Rug.Osc.Reflection;
using Rug.Osc.Namespaces;
using Rug.Loading;


namespace OscNode.Server
{
    [Name("RandomScene")]
    public class RandomScene : ObjectBase
    {
        [OscMember(null, "")]
        public ObjectBinding<IPulse> TimingSource { get; private set; }

        [OscMember(null, "")]
        public string[] Scripts { get; set; } = new string[0];

        Random random = new Random();

        public RandomScene()
        {
            TimingSource = new ObjectBinding<IPulse>(this);
        }

        public override void Bind()
        {
            this.TimingSource.Bind();

            if (this.TimingSource.Value != null)
            {
                this.TimingSource.Value.Pulse += Run;
            }
        }

        public override void Unbind()
        {
            if (this.TimingSource.Value != null)
            {
                this.TimingSource.Value.Pulse -= Run;
            }

            this.TimingSource.Unbind();
        }

        /// <summary>
        /// Does nothing when disabled, when Scripts is empty, or when the chosen entry is empty or
        /// not a valid address pattern; a bad entry skips only that one pulse.
        /// </summary>
        private void Run(float deltaTime)
        {
            if (Enabled == false)
            {
                return;
            }

            if (this.Scripts.Length == 0)
            {
                return;
            }

            // random.Next(0, n) returns a value from 0 to n-1, so with three scripts the indices
            // 0, 1 and 2 are each possible.
            string path = this.Scripts[random.Next(0, this.Scripts.Length)];

            if (string.IsNullOrEmpty(path) == true || OscAddress.IsValidAddressPattern(path) == false)
            {
                return;
            }

            OscConnection.OscAddressManager.Invoke(new OscMessage(path));
        }
    }
}
