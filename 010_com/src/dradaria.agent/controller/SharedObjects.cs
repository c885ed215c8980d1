namespace dradaria.agent.controller
{
    /// <summary>
    /// Process-wide holder reached through instance; every handler and pool reference starts null
    /// until something assigns it.
    /// </summary>
    public class SharedObjects
    {
        public static SharedObjects instance = new SharedObjects();

        /// <summary>
        /// Pointer to the task handler
        /// </summary>
        public TaskHandler taskHandler = null;

        /// <summary>
        /// Pointer to the remote task handler
        /// </summary>
        public RemoteTaskHandler remoteTaskHandler = null;

        /// <summary>
        /// Pointer to the task thread pool
        /// </summary>
        public NThreadPool taskThreadPool = null;

        /// <summary>
        /// Pointer to the remote task thread pool
        /// </summary>
        public NThreadPool remoteTaskThreadPool = null;

    }//(SharedObjects)
}
