using Rug.Loading;
using Rug.Osc.Namespaces;

namespace OscNode
{
    /// <summary>
    /// Handler run on each clock cycle; deltaTime carries that cycle's step.
    /// </summary>
    public delegate void PulseEvent(float deltaTime);
    
    /// <summary>
    /// A IPulse fires on a consistent clock cycle it provides the heartbeat behind the networking pulses
    /// </summary>
    public interface IPulse : IObject
    {
        float DeltaTime { get; }

        event PulseEvent Pulse;
    }
}
