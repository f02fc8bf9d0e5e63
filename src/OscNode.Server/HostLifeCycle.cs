/*
 * States a host can be in; Program starts the host again whenever it ends in Restarting.
 */
namespace OscNode.Server
{
    public enum HostLifeCycle
    {
        NotStarted,
        Running,
        Closing,
        Restarting,
    }
}
