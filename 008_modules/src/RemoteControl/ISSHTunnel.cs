/*
 * Extends the shared tunnel contract with connect, close and disconnect; connecting reports a
 * result code.
 */
using dradaria.agent.module.tunnel_common.interfaces;

namespace RemoteControl
{
    public interface ISSHTunnel : ITunnel
    {
        TunnelConnectionResult Connect(AuthenticationMode authenticationMode);

        void Close();

        void Disconnect();
    }
}
