/*
 * Tells a local target from a remote one; Local is 0, Remote implicitly 1.
 */
namespace RemoteControl
{
    public enum RemoteControlTargetLocationType
    {
        Local = 0,
        Remote
    }
}
