using System.ServiceProcess;
using dradaria.agent.common;
using dradaria.agent.controller;

namespace dradaria.agent
{
    /// <summary>The Windows Software Probe Service: starts and stops the agent's parts through AgentController.</summary>
    public class WSPService : ServiceBase
    {
        private readonly AgentController controller = new AgentController();

        public WSPService()
        {
            ServiceName = Constants.WSP_SERVICENAME;
        }

        protected override void OnStart(string[] args)
        {
            controller.Start(args);
        }

        protected override void OnStop()
        {
            controller.Stop();
        }
    }
}
