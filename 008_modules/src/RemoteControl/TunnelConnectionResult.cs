/*
 * Outcome codes from ISSHTunnel.Connect, separating authentication and port-forwarding failures
 * from unknown ones.
 */
namespace RemoteControl
{
    public enum TunnelConnectionResult
    {
        Success,
        UnknownFailure,
        AuthenticationFailure,
        PortForwardingError
    }
}
