using Rug.Osc.Reflection;
using System;

namespace OscNode
{
    /// <summary>
    /// A TimingSource provides update timing information, for example the number of seconds since the first update.
    /// </summary>
    public interface ITimingSource : IPulse
    {
        /// <summary>
        /// Gets the time when the first pulse was read
        /// </summary>
        DateTime StartTime { get; set; }

        /// <summary>
        /// Marked as an OSC member, unlike the other members of this interface.
        /// </summary>
        [OscMember]
        float Speed { get; }

        DateTime Time { get; set; }

        void Reset();
    }
}
