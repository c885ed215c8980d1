namespace dradaria.agent.framework
{
    /// <summary>The part of the appliance configuration that the execution code reads (replaceable in tests).</summary>
    public interface IApplianceConfig
    {
        ApplianceConfig.AgentDeployType GetDeployType { get; }
    }
}
