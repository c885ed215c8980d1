namespace dradaria.agent.framework
{
    public partial class DiscoveryConfig
    {
        /// <summary>Asset discovery jobs also write their results to a file (read by DTORequestBuilder into the job's parameters).</summary>
        public bool DumpResultToFile { get; set; } = false;
    }
}
