/*
 * Names configuration options, each pinned to a fixed integer from 0 through 16.
 */
namespace RemoteControl
{
    public enum RSMConfigOptions
    {
        /// <summary>
        /// Explicit numbers keep each name tied to its value, so reordering members changes nothing
        /// stored.
        /// </summary>
        hash = 0,
        EnableSysTray = 1,
        DisableWallpaper = 2,
        AutoClipboardSize = 3,
        IdleTimeAllowed = 4,
        AutoPan = 5,
        EnableRemotePrinting = 6,
        AllowAdmin = 7,
        AskForPermission = 8,
        PermissionText = 9,
        PermissionTimeout = 10,
        AskForPermissionDefault = 11,
        EnableUserNotification = 12,
        FullCtrlBypassUsrPerm = 13,
        DisableLocalInput = 14,
        ArchivalDays = 15,
        Port = 16
    }
}
