/*
 * Chooses whether a tunnel connects with a key or a password.
 */
namespace RemoteControl
{
    public enum AuthenticationMode
    {
        Key,
        Password
    }
}
