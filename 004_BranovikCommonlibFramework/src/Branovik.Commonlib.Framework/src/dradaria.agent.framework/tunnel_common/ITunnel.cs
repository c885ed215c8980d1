using System;

namespace dradaria.agent.module.tunnel_common.interfaces
{
    /// <summary>A tunnel the agent holds open for a remote-control task (the SSH tunnel, or an alternative UDP/HTTPS one).</summary>
    public interface ITunnel
    {
        TunnelID TunnelID { get; }
        DateTime LastUpdated { get; }
        bool isStarted();
        bool isStopped();
    }
}
