/*
 * Emits eight random floats on every pulse of a bound timing source. Bind resolves TimingSource
 * and subscribes Run to its Pulse event, and Unbind unsubscribes before releasing the binding, so
 * the handler is removed from the same source it was added to. Each Run draws eight values in [0,
 * 1) and passes them through Output, which can also be called over OSC, so remote callers and the
 * generator share one send path.
 */
using System;
using System.Reflection;
using Rug.Osc;
using Rug.Osc.Connection;
using Rug.Osc.Reflection;
using Rug.Osc.Namespaces;
using Rug.Loading;



namespace OscNode.Server
{
    [Name("Noise")]
    public class Noise : ObjectBase
    {
        [OscMember(null, "")]
        public ObjectBinding<IPulse> TimingSource { get; private set; }

        public Noise()
        {
            TimingSource = new ObjectBinding<IPulse>(this);
        }

        public override void Bind()
        {
            this.TimingSource.Bind();

            if (this.TimingSource.Value != null)
            {
                // If the binding resolves to nothing, the object stays idle and never sends.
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

        private void Run(float deltaTime)
        {
            Output((float)random.NextDouble(),
                   (float)random.NextDouble(),
                   (float)random.NextDouble(),
                   (float)random.NextDouble(),
                   (float)random.NextDouble(),
                   (float)random.NextDouble(),
                   (float)random.NextDouble(),
                   (float)random.NextDouble()
                   );
        }

        /// <summary>
        /// Holds the last eight values passed to Output, whether they were generated or received.
        /// </summary>
        private float[] Data = new float[8];

        Random random = new Random();

        [OscMethod(null, "")]
        [OscOutput(null, "")]
        public void Output(float a0, float a1, float a2, float a3, float a4, float a5, float a6, float a7)
        {
            Data[0] = a0;
            Data[1] = a1;
            Data[2] = a2;
            Data[3] = a3;

            Data[4] = a4;
            Data[5] = a5;
            Data[6] = a6;
            Data[7] = a7;

            // Sent on the address of the Output member under this object's address, with the eight
            // values as arguments in order.
            OscConnection.Send(OscType.GetMemberAddress(this.GetType(), this.Name.OscAddress, MethodBase.GetCurrentMethod().Name),
                               a0, a1, a2, a3, a4, a5, a6, a7);
        }
    }
}
