using System.Xml.Serialization;

namespace dradaria.agent.framework
{
    public partial class ApplianceConfig : IApplianceConfig
    {
        /// <summary>Run scripts through the GV (PsExec-style) launcher instead of WMI Win32_Process.Create.</summary>
        public bool UseGVExec { get; set; } = true;

        [XmlIgnore]
        public AgentDeployType GetDeployType
        {
            get { return DeployType; }
        }
    }
}
