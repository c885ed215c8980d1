/*
 * Kinds of remote-control session; RSM is 0 and later members count up implicitly.
 */
namespace RemoteControl
{
    public enum RemoteControlType
    {
        RSM = 0,
        RemoteDesktop,
        VNC,
        Other
    }
}
