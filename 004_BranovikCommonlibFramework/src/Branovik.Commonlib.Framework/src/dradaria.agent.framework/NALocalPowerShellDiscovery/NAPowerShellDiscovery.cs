/*
 * Sets up PowerShell access and detects a Lync installation by passing both jobs to the
 * SixtyFourBitManager singleton, handing it the shared static logger cast to IAgentLog. The
 * constructor records whether PowerShell started in psReady, and discoverLyncInstallation passes
 * the singleton's version or error text and role flags back to the caller.
 */
using System.Management;
using Microsoft.Win32;

using com.fenviria.agent.framework;

using System.Management.Automation;



namespace dradaria.agent.framework.NALocalPowerShellDiscovery
{
   public class PowerShellDiscovery
    {
        public PowerShellDiscovery()
        {
            Logger.InfoFormat("PowerShellDiscovery Checking the Agent/Device Powershell availability.");
            // Discovery does not read this flag, so callers that care must check psReady
            // themselves before calling discoverLyncInstallation.
            psReady = SixtyFourBitManager.SixtyFourBitManager.Instance.InitPowerShell((com.fenviria.agent.framework.IAgentLog)Logger);
            Logger.InfoFormat("PowerShellDiscovery psReady [{0}]", psReady);
        }


        public bool discoverLyncInstallation(out string resultversonOrErr, out bool isFrontback, out bool isEdge, out bool isMediation)
        {
            bool status = false;
            Logger.InfoFormat("PowerShellDiscovery Checking Microsoft Lync installation.");
            // All four out values and the status come straight from the singleton; they are only
            // logged before being returned.
            status = SixtyFourBitManager.SixtyFourBitManager.Instance.DiscoverLyncWithPs(out resultversonOrErr, (com.fenviria.agent.framework.IAgentLog)Logger, out isFrontback, out isEdge, out isMediation);
            Logger.InfoFormat(" Lync installed [{0}]  resultOrErrorMsg [{1}]  isFrontback[{2}]  isEdge [{3}] isMediation [{4}] ",
            status, resultversonOrErr, isFrontback, isEdge, isMediation);
            return status;
        }

        
        /// <summary> The logger to use for output messages.</summary> 
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(PowerShellDiscovery)), null, null);

        

        /// <summary>
        /// PowerShell informations
        /// </summary>
        public bool        psReady;

 
        
    }


}
