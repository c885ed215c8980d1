using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Web;
using System.Net.Sockets;

using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.probe
{
    public class NADnsProbe
    {
        //  calls the agent log by a shortened name, to reduce line length
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NADnsProbe)), null, null);

        #region Class constructors

        public NADnsProbe()
        {
            if (Logger.IsDebugEnabled) Logger.Debug("NADnsProbe ctor");
        }

        #endregion

        #region Public Methods
        
        /// <summary>
        /// Return hostname by its IP address
        /// </summary>
        /// <param name="ipaddr"></param>
        /// <returns></returns>
        public string GetHostnameByIp(IPAddress ipaddr)
        {
        	if (Logger.IsDebugEnabled) Logger.DebugFormat("GetHostnameByIp: start for {0}", ipaddr.ToString());
					
						// do a scan on that IP Address
						try
						{
							IPHostEntry ipHostEntry = Dns.GetHostEntry(ipaddr);
							IPAddress[] addrs = ipHostEntry.AddressList;
			        string[] aliases = ipHostEntry.Aliases;
			        if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} GetHostnameByIp: Host name({1}) Aliases({2}) Addresses({3})", ipaddr.ToString(), ipHostEntry.HostName, aliases.Length, addrs.Length);
					        					
							return (ipHostEntry.HostName);
						}
						catch (SocketException se)
						{
							if (Logger.IsErrorEnabled) Logger.ErrorFormat("{0} GetHostnameByIp: {1}", ipaddr.ToString(), se.ToString());
							return (null);
						}
        }
                
        /// <summary>
        /// receives a domain/hostname (if called from remote domain) string as parameter and extracts the netbios name from it
        /// </summary>
        /// <param name="domainName">Domain name</param>
        /// <returns></returns>
        public string GetNetBiosName(string domainName)
        {
            if (Logger.IsDebugEnabled) Logger.DebugFormat("GetNetBiosName: start for {0}", domainName);

            const string netBiosPrefix = @"^(?<netBiosName>([\w-]+))";
            
            Regex r = new Regex(netBiosPrefix);
            Match m = r.Match(domainName);

            if (m.Success)
            {
            	  if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} GetNetBiosName: NetBios name {1}", domainName, m.Value);
                return m.Value;    
            }
            
            if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} GetNetBiosName: failed to extract a NetBios name", domainName);
            return domainName;
        }

        /// <summary>
        /// Get the IP Address of the machine, expected to be called from the machine that the agent is on. There are reports of GetMyIP throwing socket exceptions.
        /// If this happens, we know the agent is running locally, so just return the loopback address (127.0.0.1).
        /// </summary>
        /// <returns></returns>
        public IPAddress GetMyIP()
        {
            try
            {
                string hostname = Dns.GetHostName();
                IPHostEntry ipHostEntry = Dns.GetHostEntry(hostname);
                IPAddress[] addrs = ipHostEntry.AddressList;
                if (addrs.Length > 0)
                {
                    return addrs[0];
                }
                else
                {
                    return IPAddress.Loopback;
                }
            }
            catch (SocketException e)
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("GetMyIP: SocketException {0}, returning 127.0.0.0", e.Message);
                return IPAddress.Loopback;
            }
        }

        /// <summary>
        /// Are we running on the given IP Address. 
        /// </summary>
        /// <param name="aIpaddr"></param>
        /// <returns></returns>
        public static Boolean IsLocal(IPAddress aIpaddr)
        {
            Boolean diditwork = false;
						
						IPAddress localAddress;
						if (IPAddress.TryParse("127.0.0.1", out localAddress) && localAddress.Equals(aIpaddr))
						{
								 return true;
						}
						
            // Get this PC's Host Name.
            string strHostName = Dns.GetHostName();

						// Then using host name, get the IP address list.
						IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);

            foreach (IPAddress ip in ipEntry.AddressList)
            {
                if (ip.Equals(aIpaddr))
                {
                    diditwork = true;
                    break; 
                }
            }

            return diditwork;
        }
        #endregion
    }
}
