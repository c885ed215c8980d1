// Stand-in for the Intel AMT SDK's SOAP proxies, written for this project (not Intel's code).
// Only what the agent's files call: the proxy classes, so that the agent's wrappers can set their own
// web request options (KeepAlive) as they do over the SDK's generated proxies.
using System.Web.Services;
using System.Web.Services.Protocols;

namespace dradaria.agent.framework.amt
{
    /// <summary>The AMT Agent Watchdog Remote service (http://host:16992/AgentWatchdogRemoteService).</summary>
    [WebServiceBinding(Name = "AgentWatchdogRemoteSoapBinding", Namespace = "http://schemas.intel.com/2004/12/management/PC/AgentWatchdogRemote")]
    public class AgentWatchdogRemoteService : SoapHttpClientProtocol
    {
    }

    /// <summary>The AMT Storage Administration service (http://host:16992/StorageAdministrationService).</summary>
    [WebServiceBinding(Name = "StorageAdministrationSoapBinding", Namespace = "http://schemas.intel.com/platform/client/StorageAdministration/2004/01")]
    public class StorageAdministrationService : SoapHttpClientProtocol
    {
    }
}
