/*
 * Central string constants naming the Windows services, process names, install folders and a
 * shutdown mutex for the agent and probe components, so code that looks any of them up shares one
 * spelling.
 */
namespace dradaria.agent.common
{
	public static class Constants
	{
		public static readonly string AGENT_SERVICENAME = "Windows Agent Service";
		public static readonly string WSP_SERVICENAME = "Windows Software Probe Service";
		public static readonly string AGENT_MAINTENANCE_SERVICENAME = "Windows Agent Maintenance Service";
		public static readonly string WSP_MAINTENANCE_SERVICENAME = "Windows Software Probe Maintenance Service";
		/// <summary>
		/// The Global\ prefix places the mutex in the machine-wide kernel object namespace, so
		/// processes in every session, services included, open the same object.
		/// </summary>
		public static readonly string AGENT_SHUTDOWN_MUTEX_NAME = "Global\\BranovikAgentShutdownMutex";
		public static readonly string NABLEREACTIVEMANAGEMENT = "BranovikReactiveManagement";
		public static readonly string BRANOVIK_PATCH_REPOSITORY_SERVICE = "BranovikPatchRepositoryService";
		public static readonly string BRANOVIK_PATCH_REPOSITORY_PROCESS_NAME = "BranovikUpdateService";
		public static readonly string AMAGENT_SERVICENAME = "AutomationManagerAgent";
		public static readonly string AMAGENT_PROCESSNAME = "AutomationManager.AgentService";
		public static readonly string AGENT_PROCESS_NAME = "agent";
		public static readonly string AGENT_MAINTENANCE_PROCESS_NAME = "AgentMaint";
		/// <summary>
		/// Same text as AGENT_MAINTENANCE_SERVICENAME, so both constants name the same service.
		/// </summary>
		public static readonly string AGENT_MAINTENANCE_SERVICE_NAME = "Windows Agent Maintenance Service";
		/// <summary>
		/// Directory names only, with no drive or parent path.
		/// </summary>
		public static readonly string BRANOVIK_COMPANY_DIR = "Branovik Technologies";
		public static readonly string PROBE_PRODUCT_DIR = "Windows Software Probe";
		public static readonly string PROBE_PROCESS_NAME = "wsp";
		public static readonly string PROBE_MAINTENANCE_PROCESS_NAME = "WSPMaint";
		public static readonly string PROBE_SYSLOG_SERVICE_NAME = "Windows Software Probe Syslog Service";
		public static readonly string PROBE_SYSLOG_PROCESS_NAME = "nsyslog";
	}
}
