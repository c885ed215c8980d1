using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections;
using System.Web;
using System.Net.Sockets;
using System.IO;

using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.probe
{
    //
    // NetBIOS probe: gets the computer name, domain and MAC address of a machine.
    // Sends an nbstat message over UDP and reads the NetBIOS names returned, and uses
    // the server transport enumeration to get the transports of the machine.
    // Uses SendTo instead of Send, and ReceiveFrom instead of Receive, and ignores the source IP Address on the response
    //
    public class NANetBIOSProbe
    {
        // As per said in "Writing to and from the Network" in .Net Framework Developer's Guide, Chapter 6, pg 46.
        // Use Write when "you know the status of the connection"; use Send when "you do not have a Stream object handy".        
        public enum NBT_ATTRIBUTES
		    {
		        COMPUTERNAME,
		        MAC,
		        DOMAIN
		    }
		    
        //  calls the agent log by a shortened name, to reduce line length
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NANetBIOSProbe)), null, null);       

        private Dictionary<byte, string> m_nbtTypes;
        private Dictionary<byte, string> m_nbtGroups;

        private int m_NBT_RECEIVE_TIMEOUT = 1000;
        private const string nbstat = "\u0080\xF0\0\x10\0\x01\0\0\0\0\0\0 CKAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\0\0\x21\0\x01";
				private const int NAME_SIZE_OFFSET = 56;
				private const int NAME_BUFFER_START = 57;
				private const int NAME_BUFFER_SIZE = 18;
        private const int NBT_RECEIVE_TIMEOUT = 1000;          // inital recieve timeout in milliseconds.
        private const int NBT_RETRIES = 3;

        #region Class constructors

        public NANetBIOSProbe()
        {
            m_NBT_RECEIVE_TIMEOUT = DiscoveryConfig.Instance.NetBiosTimeOut;


            if (Logger.IsDebugEnabled) Logger.DebugFormat("NANetBIOSProbe ctor, the timeout is {0}", m_NBT_RECEIVE_TIMEOUT);

            m_nbtGroups = new Dictionary<byte, string>();
            m_nbtGroups.Add(0x00, "Domain Name");
            m_nbtGroups.Add(0x01, "Master Browser");
            m_nbtGroups.Add(0x1c, "Domain Controllers");
            m_nbtGroups.Add(0x1e, "Browser Service Elections");

            // contains overridden nbtTypes
            m_nbtTypes = new Dictionary<byte, string>();
            m_nbtTypes.Add(0x00, "Workstation Service");
            m_nbtTypes.Add(0x01, "Messenger Service");
            m_nbtTypes.Add(0x03, "Messenger Service");
            m_nbtTypes.Add(0x06, "RAS Server Service");
            m_nbtTypes.Add(0x1b, "Domain Master Browser");
            m_nbtTypes.Add(0x1d, "Master Browser");
            m_nbtTypes.Add(0x1f, "NetDDE Service");
            m_nbtTypes.Add(0x20, "File Server Service");
            m_nbtTypes.Add(0x21, "RAS Client Service");
            m_nbtTypes.Add(0x22, "Microsoft Exchange Interchange(MSMail Connector)");
            m_nbtTypes.Add(0x23, "Microsoft Exchange Store");
            m_nbtTypes.Add(0x24, "Microsoft Exchange Directory");
            m_nbtTypes.Add(0x30, "Modem Sharing Server Service");
            m_nbtTypes.Add(0x31, "Modem Sharing Client Service");
            m_nbtTypes.Add(0x43, "SMS Clients Remote Control");
            m_nbtTypes.Add(0x44, "SMS Administrators Remote Control Tool");
            m_nbtTypes.Add(0x45, "SMS Clients Remote Chat");
            m_nbtTypes.Add(0x46, "SMS Clients Remote Transfer");
            m_nbtTypes.Add(0x4c, "DEC Pathworks TCPIP service on Windows NT");
            m_nbtTypes.Add(0x42, "mccaffee anti-virus");
            m_nbtTypes.Add(0x52, "DEC Pathworks TCPIP service on Windows NT");
            m_nbtTypes.Add(0x87, "Microsoft Exchange MTA");
            m_nbtTypes.Add(0x6a, "Microsoft Exchange IMC");
            m_nbtTypes.Add(0xbe, "Network Monitor Agent");
            m_nbtTypes.Add(0xbf, "Network Monitor Application");
			}

        #endregion
			
            /// <summary>
            /// AssetScan uses UDP and TCP (Nettransport) method to determine NetBIOS attributes
            /// </summary>
            /// <param name="ipaddr"></param>
            /// <param name="results"></param>
            /// <returns></returns>
            public bool AssetScan(IPAddress ipaddr, out Dictionary<NBT_ATTRIBUTES, string> results)
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("NBT scan for {0}", ipaddr.ToString());

                results = new Dictionary<NBT_ATTRIBUTES, string>();
                Boolean safeReturn = false;

                safeReturn |= NETTransPort(ipaddr, results);
                safeReturn |= UDPScan(ipaddr, results);

                return safeReturn;
            }

            private Boolean UDPScan(IPAddress ipaddr, Dictionary<NBT_ATTRIBUTES, string> results)
            {
                // First, check if a MAC Address has already been determined (so we can skip processing)
                if (results.ContainsKey(NBT_ATTRIBUTES.MAC) && !String.IsNullOrEmpty(results[NBT_ATTRIBUTES.MAC]))
                {
                    return true;
                }

            	  Boolean lOperationStatus = false;
                Socket lSocket = null;
                int lBytes = 0;
                int lRetryCount = 0;            // will retry NBT_RETRIES times
                
                byte[] lSendBuf = new byte[1024];
                byte[] lRecvBuf = new byte[1024];

								if (Logger.IsDebugEnabled) Logger.DebugFormat("NBT scan: UDPScan for {0} started", ipaddr.ToString());
								
								try
								{
	                // WINDOWS - SOCKETS 			
	                // See MSDN for async operation and error table
	                lSocket = new Socket(AddressFamily.InterNetwork,
	                        				     SocketType.Dgram, ProtocolType.Udp);
	                
	                try
	                {
	                    lSocket.ReceiveTimeout = this.m_NBT_RECEIVE_TIMEOUT;

	                    // Point to the UDP Port 137
	                    IPEndPoint lIpEndPt = new IPEndPoint(ipaddr, 137);
	                    EndPoint lEndPt = (EndPoint)lIpEndPt;

	                    // Send out the NetBIOS Status Fields
	                    lSendBuf = System.Text.Encoding.ASCII.GetBytes(nbstat);

	                    do
	                    {
	                        lBytes = lSocket.SendTo(lSendBuf, lIpEndPt);
	                        if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} Scan: sent ({1}) bytes", ipaddr.ToString(), lBytes);

	                        try
	                        {
		                        if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} Scan: get nbstat response", ipaddr.ToString());
		
		                        lBytes = lSocket.ReceiveFrom(lRecvBuf, ref lEndPt);
		
		                        if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} Scan: received nbstat response", ipaddr.ToString());
		
		                        break;       // received response we are good
	                        }
	                        catch (SocketException ex)
	                        {
	                            if (ex.SocketErrorCode == SocketError.TimedOut)
	                            {
				                        if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} Scan: SocketException {1}", ipaddr.ToString(), ex.SocketErrorCode.ToString());
			
			                          lRetryCount += 1;
			                      }
			                      else
			                      {
				                        if (Logger.IsErrorEnabled) Logger.ErrorFormat("{0} Scan: SocketException {1} while waiting on connection", ipaddr.ToString(), ex.SocketErrorCode.ToString());
				                        return false;
			                      }
				                }
	                        
	                    } while (lRetryCount < NBT_RETRIES);
	                }
	                finally
	                {
										if (lSocket != null)
				                    ((IDisposable)lSocket).Dispose();
	                }
	            }
	            catch (SocketException e)
	            {
		            if (Logger.IsErrorEnabled) Logger.ErrorFormat("{0} UDScan: SocketException {1}", ipaddr.ToString(), e.SocketErrorCode.ToString());
          }
		        finally
		        {
			        if (lSocket != null)
		                lSocket.Close();
	          }

            // No response after retries
            // If we didn't go through all the retransmits...
            if (lRetryCount == NBT_RETRIES)
            {
                if (Logger.IsErrorEnabled) Logger.ErrorFormat("{0} Scan: failed after ({1}) retries", ipaddr.ToString(), lRetryCount);
                return false;
            }

	        try
	        {
            // The very first byte sent back in lBuf represents
            // the number of names that we want to process.
						// Create a substream based on the recvbuf (containing the nbt info and after the search criteria
						MemoryStream ms = new MemoryStream(lRecvBuf, NAME_BUFFER_START, lBytes - NAME_BUFFER_START, false);
						ms.Position = 0;
						int noOfNames = Convert.ToInt32(lRecvBuf[NAME_SIZE_OFFSET]);

            string netBiosName, macAddress;
            int nbtType, nbtGroup;

						// Go through each name and pull out the data fields etc based on the structure of the nbstat response
            ASCIIEncoding encoding = new ASCIIEncoding();

            for (int i = 0; i < noOfNames; i++)
            {
                byte[] lnBuf = new byte[15]; // buffer for NetBIOS Name
								ms.Position = i * NAME_BUFFER_SIZE;
								ms.Read(lnBuf, 0, 15);
                netBiosName = encoding.GetString(lnBuf).Trim();
                nbtType = ms.ReadByte();
                nbtGroup = ms.ReadByte();
                ms.ReadByte();

                if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} Scan: nbtName ({1}) num({2:x}) type({3:x})", ipaddr.ToString(), netBiosName, nbtType, nbtGroup);

                // 00 B    Workstation Service
                // 01 U    Messenger Service
                // 03 U    Messenger Service
                // 06 U    RAS Server Service
                // 1F U    NetDDE Service
                // 20 U    File Server Service
                // 21 U    RAS Client Service
                // 22 U    Exchange Interchange(MSMail Connector)
                // 23 U    Exchange Store
                // 24 U    Exchange Directory
                // 30 U    Modem Sharing Server Service
                // 31 U    Modem Sharing Client Service
                // 42 U    mccaffee anti-virus
                // 43 U    SMS Clients Remote Control
                // 44 U    SMS Administrators Remote Control Tool
                // 45 U    SMS Clients Remote Chat
                // 46 U    SMS Clients Remote Transfer
                // 4C U    DEC Pathworks TCPIP service on Win NT
                // 52 U    DEC Pathworks TCPIP service on Win NT
                // 87 U    Exchange MTA
                // 6A U    Exchange IMC
                // BE U    Network Monitor Agent
                // BF U    Network Monitor Application

								// Group (1 byte)
								// This is a one byte flag field that indicates whether the name is unique or a group name. For unique names the flag is ZERO, for group names it is ONE. 

                // Type (1 byte)
                // Service type bits defined as follows:
                // 2H Additional Status listed above.
                // 1H Not user definable
                // 4H Registered by Client
                // 5H Being deregistered
                // 6H Deregistered
                // 7H Not Used

                // Name Flag:    8 7 6 5 4 3 2 1
                //               G1G0<------ONT             
                //               |||+-- Reserved
                //               ||+-- Permanent Node (B node)
                //               |+-- Conflict Detected
                //               +-- Deregister in progress

								//    +---------------------------------+
								//    | NB, Unique, Active              |
								//    +---------------------------------+
								//    | NB, Unique, in conflict         |
								//    +---------------------------------+
								//    | NB, Unique, Deregistered        |
								//    +---------------------------------+
								//    | NB, Unique, Releasing           |
								//    +---------------------------------+
								//    | NB, Group, Active               |
								//    +---------------------------------+
								//    | NB, Group, in conflict          |
								//    +---------------------------------+
								//    | NB, Group, Deregistered         |
								//    +---------------------------------+
								//    | NB, Group, Releasing            |
								//    +---------------------------------+


								// We want to find:
								// COMPUTERNAME - the first name registered for the File Server Service (20)
                // DOMAIN NAME - the first <00> name that is a group name
                // MacAddress - will read this outside the loop as part of our structure - only need to get it once
						
               
                if (nbtType == 0x20)
                {
			            lOperationStatus = true;
			            		
					// We really want the first one that shows up as the computer name
					if (!results.ContainsKey(NBT_ATTRIBUTES.COMPUTERNAME))
					{
						if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} Scan: NetBIOS Name ({1})", ipaddr.ToString(), netBiosName);
						netBiosName = netBiosName.Trim();
						results.Add(NBT_ATTRIBUTES.COMPUTERNAME, netBiosName);
					}
                }

                if (nbtType == 0x00 && nbtGroup > 128 && !results.ContainsKey(NBT_ATTRIBUTES.DOMAIN))
                {
                    // Not setting nbtType as flag, 
                    // since its making all windows datachannel as datachannel gateway.

                    if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} Scan: NetBIOS Domain ({1})", ipaddr.ToString(), netBiosName); 
                    netBiosName = netBiosName.Trim();
                    results.Add(NBT_ATTRIBUTES.DOMAIN, netBiosName);
                }
            }
            
						// Get the Mac Address
            byte[] lnBuf2 = new byte[6]; // buffer for the Mac Address
            ms.Read(lnBuf2, 0, 6);
            macAddress = String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", lnBuf2[0], lnBuf2[1], lnBuf2[2], lnBuf2[3], lnBuf2[4], lnBuf2[5]);
            macAddress = macAddress.ToLower();

            if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} Scan: nbtMacAddess ({1})", ipaddr.ToString(), macAddress);

            results.Add(NBT_ATTRIBUTES.MAC, macAddress);
	        }
	        catch (ArgumentNullException e)
	        {
		          if (Logger.IsErrorEnabled) Logger.ErrorFormat("{0} Scan: ArgumentNullException", ipaddr.ToString(), e.ToString());
		          return false;   
	        }

	        catch (ArgumentOutOfRangeException e)
	        {
		          if (Logger.IsErrorEnabled) Logger.ErrorFormat("{0} Scan: ArgumentOutOfRangeException", ipaddr.ToString(), e.ToString());
		          return false;   
	        }

	        catch (ArgumentException e)
	        {
		          if (Logger.IsErrorEnabled) Logger.ErrorFormat("{0} Scan: ArgumentException ", ipaddr.ToString(), e.ToString());
		          return false;   
	        }

	        return lOperationStatus;
        } /* End UDPScan() */

        private bool NETTransPort(IPAddress ipaddr, Dictionary<NBT_ATTRIBUTES, string> results)
        {
            bool safeReturn = false;
            try
            {
            		// first try the new method
                safeReturn = ThrowIfNotPresent_NETTransPortNew(ipaddr, results, Logger);
            }
            catch (Exception en)
            {
                if (Logger.IsErrorEnabled) Logger.ErrorFormat("NETTransPortNEW: NETTransPortNEW unavailable: {0}", en.Message);

                // if new does not exist run the old
                try
                {
                    safeReturn = NETTransPortOLD(ipaddr, results);
                }
                catch (Exception eo)
                {
                    if (Logger.IsErrorEnabled) Logger.ErrorFormat("NETTransPortNEW: NETTransPortOLD exception: {0}", eo.Message);
                }
            }

            return safeReturn;
        }

				// Uses the safe invoke wrapper; throws if the new method is not available
       	private bool ThrowIfNotPresent_NETTransPortNew(IPAddress ipaddr, Dictionary<NBT_ATTRIBUTES, string> results, IAgentLog logger)
        {
            bool retna = false;
            
            string domain = string.Empty;
            string name = string.Empty;
            string macAddress = string.Empty;
            
            String ip = ipaddr.ToString();
            if (Logger.IsDebugEnabled) Logger.DebugFormat("ThrowIfNotPresent_NETTransPortNew(NASafeInvoke) : in IP:{0}", ip);
            
            uint exception = 0;
            retna = NASafeInvoke.NETTransPortNew(ip, ref domain, ref name, ref macAddress, ref exception, logger);
            
            if (retna)
            {
                if (!string.IsNullOrEmpty(domain))
                {
                    results.Add(NBT_ATTRIBUTES.DOMAIN, domain);
                }
                
                if (!string.IsNullOrEmpty(name))
                {
                    results.Add(NBT_ATTRIBUTES.COMPUTERNAME, name);
                }
                
                if (!string.IsNullOrEmpty(macAddress))
                {
                    results.Add(NBT_ATTRIBUTES.MAC, macAddress);
                }
                
                if (Logger.IsDebugEnabled) Logger.DebugFormat("ThrowIfNotPresent_NETTransPortNew: domain:{0} name:{1} macAddr:{2}",
                        domain, name, macAddress);
            }
            
            if (Logger.IsDebugEnabled) Logger.DebugFormat("ThrowIfNotPresent_NETTransPortNew(NASafeInvoke): out IP:{0} except:{1:x} ret:{2}",
                ip, exception, retna);

            return retna;
        }
        
        private unsafe bool NETTransPortOLD(IPAddress ipaddr, Dictionary<NBT_ATTRIBUTES, string> results)
        {
            Boolean lOperationStatus = false;

            // Transport info level 1 (SERVER_TRANSPORT_INFO_1)
            const int lTransportInfoLevel = 1;

            int lEntriesRead = 0;
            int lTotalRead = 0;
            int lResume = 0;

            // API Status
            NAWinHelper.NET_API_Status lNetApiStatus;
            // Transport Info
            NAWinHelper.SERVER_TRANSPORT_INFO_1 lTransportInfo1;

            // the mac addresses found, without duplicates
            ArrayList lMacAddrList = new ArrayList();
            Boolean lMacAddrfound = false;

						if (Logger.IsDebugEnabled) Logger.DebugFormat("NBT scan: NETTransPort for {0} started", ipaddr.ToString());
	
						do  // begin do
            {
                IntPtr lpInfo = new IntPtr();

                lNetApiStatus = NAWinHelper.NetServerTransportEnum("\\\\" + ipaddr.ToString(),
                    lTransportInfoLevel,
                    out lpInfo,
                    -1,
                    ref lEntriesRead,
                    ref lTotalRead,
                    ref lResume);

                //
                // If the call succeeds or there is more data to read
                //

                if ((lNetApiStatus == 0) || (lNetApiStatus == NAWinHelper.NET_API_Status.ERROR_MORE_DATA))
                {
                    // Jump to beginning of SERVER_TRANSPORT_INFO_1
                    String lTransportAddress = String.Empty;
                    String lDomain = String.Empty;
                    String lMacAddress = String.Empty;

                    long i = lpInfo.ToInt64();

                    for (int z = 0; z < lEntriesRead; z++)
                    {
                        lTransportInfo1 = (NAWinHelper.SERVER_TRANSPORT_INFO_1)System.Runtime.InteropServices.Marshal.PtrToStructure(new IntPtr(i), typeof(NAWinHelper.SERVER_TRANSPORT_INFO_1));
                        i += System.Runtime.InteropServices.Marshal.SizeOf(lTransportInfo1);

                        lTransportAddress = new string((sbyte*)(void*)lTransportInfo1.svti1_transportaddress, 0, lTransportInfo1.svti1_transportaddresslength);

                        // Depending on the nature of this, we could potentially get more information via the "Browsers Servers" call.
                        if (!results.ContainsKey(NBT_ATTRIBUTES.COMPUTERNAME))
                        {
                        	  results.Add(NBT_ATTRIBUTES.COMPUTERNAME, lTransportAddress);
                        }

		                    if (Logger.IsDebugEnabled) Logger.DebugFormat("NBT scan: NETTransPort for {0}, computername {1}", ipaddr.ToString(), lTransportAddress);

                        lDomain = lTransportInfo1.svti1_domain;

                        if (!results.ContainsKey(NBT_ATTRIBUTES.DOMAIN))
                        {
                        	  results.Add(NBT_ATTRIBUTES.DOMAIN, lDomain);
                        } 

						if (Logger.IsDebugEnabled) Logger.DebugFormat("NBT scan: NETTransPort for {0}, domain {1}", ipaddr.ToString(), lDomain);

                        // You can extract Mac addresses from here.  
                        // You can also get Domain/Work group information
                        if (!lTransportInfo1.svti1_transportname.StartsWith("\\Device\\NetBIOSSmb"))
                        {
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("NBT scan: NETTransPort for {0}, raw data  {1}", ipaddr.ToString(), lTransportInfo1.svti1_networkaddress);

                            // valid mac address
                            if ((lTransportInfo1.svti1_networkaddress.Length >= 12) && 
                                (!lTransportInfo1.svti1_networkaddress.Equals("000000000000")) &&
                                (String.Compare(lTransportAddress, lTransportInfo1.svti1_networkaddress, true) != 0))
                            {
                                 lMacAddress = "" +
                                lTransportInfo1.svti1_networkaddress.Substring(0, 2).ToUpper() +
                                ":" + lTransportInfo1.svti1_networkaddress.Substring(2, 2).ToUpper() +
                                ":" + lTransportInfo1.svti1_networkaddress.Substring(4, 2).ToUpper() +
                                ":" + lTransportInfo1.svti1_networkaddress.Substring(6, 2).ToUpper() +
                                ":" + lTransportInfo1.svti1_networkaddress.Substring(8, 2).ToUpper() +
                                ":" + lTransportInfo1.svti1_networkaddress.Substring(10).ToUpper();

                                lMacAddrfound = false;

                                // to find duplicates like multiple arp or mac's
                                foreach (String mac in lMacAddrList)
                                {
                                    if (mac.Equals(lMacAddress.ToUpper()))
                                    {
                                        // found it
                                        lMacAddrfound = true;
                                        break;
                                    }
                                }
                                if (!lMacAddrfound)       // we didn't get the mac.
                                {
                                    lMacAddrList.Add(lMacAddress);

                                    if (Logger.IsDebugEnabled) Logger.DebugFormat("NBT scan: NETTransPort for {0}, mac {1}", ipaddr.ToString(), lMacAddress);
                                }
                            }
                        }
                    }

                    lOperationStatus = true;
                }
                else
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} NetServerTransportEnum failed", ipaddr.ToString());

                    lOperationStatus = false;
                    break;
                }

                NAWinHelper.NetApiBufferFree(lpInfo);

            } while (lNetApiStatus == NAWinHelper.NET_API_Status.ERROR_MORE_DATA); // end do

            if (lOperationStatus && !results.ContainsKey(NBT_ATTRIBUTES.MAC))
            {
                // pipe delimiter of mac address supports multiple arp clients
                String allMacAddress = "";

                foreach (String mac in lMacAddrList)
                {
                    allMacAddress += mac + "|";
                }

                if (0 < allMacAddress.Length)
                {
                    results.Add(NBT_ATTRIBUTES.MAC, allMacAddress);
                }
            }

            if (Logger.IsDebugEnabled) Logger.DebugFormat("NBT scan: NETTransPort for {0} ended with status {1}", ipaddr.ToString(), lOperationStatus.ToString());
            return lOperationStatus;
        }  /* End NetTransPort() */
    }
}
