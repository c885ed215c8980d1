// PLACEHOLDER written for this project, until RemoteControlMaintenance.cs (008, the remote-control maintenance
// component: SIS downloads, RSM/VNC/MSPA installs and their status reports) is in the build in its own issue.
// Delete this file then: the real class has the same name and these members.
// Without that component nothing else takes the VNC lock and no watchdog cycle runs, which is what these members say.
namespace RemoteControl
{
    public class RemoteControlMainentance
    {
        private static readonly RemoteControlMainentance instance = new RemoteControlMainentance();

        /// <summary>Taken while maintenance works on UltraVNC; a local VNC connection waits for it.</summary>
        public readonly object VNCLock = new object();

        private RemoteControlMainentance() { }

        public static RemoteControlMainentance Instance { get { return instance; } }

        /// <summary>True while a maintenance (watchdog) cycle runs.</summary>
        public bool WatchdogInProgress { get { return false; } }
    }
}
