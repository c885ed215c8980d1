using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// What a self-healing or pre-monitoring execution needs to know: the task request, the activity result
    /// being filled for the server, and the limits for the returned output.
    /// </summary>
    public class RemediationParameters
    {
        /// <summary>Which kind of execution is running; it decides where the execution credentials come from.</summary>
        public enum ExecutionType
        {
            SelfHealingExecution,
            PreMonitoring
        }

        public T_ActivityResult ActivityResult { get; set; }
        public DTORequest DtoRequest { get; set; }
        public ExecutionType ExecutionTypeSelection { get; set; }
        public int ResultsOutputFileUncompressedLimitSize { get; set; }
        public int ResultsOutputLimitSize { get; set; }
        public double ExecutionTimeOutInMinutes { get; set; }
    }
}
