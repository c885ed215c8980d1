/*
 * Callback signature that is handed the tunnel that was disconnected.
 */
namespace RemoteControl
{
    public delegate void TunnelDisconnectedEventHandler(ISSHTunnel tunnel);
}
