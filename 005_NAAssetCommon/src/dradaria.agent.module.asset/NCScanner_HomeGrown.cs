/*
 * Turns stored results from several remote probes (WMI, Intel AMT, SNMP, NetBIOS and ping) into
 * flat string dictionaries that describe a scanned host's network adapters, adapter configurations
 * and processors. Each network method starts its probe only while its status is still Untried,
 * fills the two lists passed by the caller and returns true only when the configuration list ends
 * up non-empty, so a caller can try one source after another. The AMT and SNMP network methods
 * clear both lists before refilling them; the NetBIOS and ping ones append. Processor data is
 * chained inside PopulateProcessor (WMI, then AMT, then SNMP), and each source writes a
 * "Processor" table into the shared tCims on success. All methods share the scan target fields
 * m_ScanIP and m_ipaddr, the per-probe status fields, the cached result maps and the logger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Net.Sockets;

using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.asset;
using dradaria.agent.probe;

namespace dradaria.agent.module.asset {
	public partial class NAAssetScanner {

        /// <summary>
        /// Each entry of the AMT NETWORK result yields an adapter row and a configuration row; any
        /// exception outside the per-entry handler makes the method return false, and rows already
        /// added stay in the lists.
        /// </summary>
        private bool PopulateAMTNetwork(ref List<Dictionary<string, string>> alNACs, ref List<Dictionary<string, string>> alNetAdapters) {
			try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} PrepareData: PopulateAMTNetworkref started", m_ScanIP);
                }
				// The probe is started only when its status is still Untried; otherwise the stored
				// m_Amt and amtResults from an earlier call are reused, and PopulateAMTProcessor
				// uses the same ones.
				if (m_Amt == NAScanEngineStatus.Untried) {
					TryAMTScan();
				}

				if (NAScanEngineStatus.Succeeded == m_Amt) {
					if (amtResults.ContainsKey(NAIntelAMTProbe.AMT_QUERIES.NETWORK)) {
						// The lists are cleared only once AMT actually has network data, so rows
						// placed there earlier survive when AMT returns none.
						alNACs.Clear();
						alNetAdapters.Clear();

						Dictionary<string, string> hAdapter;
						Dictionary<string, string> hConfig;
						// nIndex advances only after the adapter row is added, so an entry that
						// throws earlier takes no ID: with three entries where the second lacks a
						// MAC key, the rows get IDs 0 and 1.
						int nIndex = 0;
						foreach (Dictionary<NAIntelAMTProbe.AMT_ATTRIBUTES, string> pairs in amtResults[NAIntelAMTProbe.AMT_QUERIES.NETWORK]) {
							// A bad entry, for example one missing an attribute key, is logged and
							// skipped and the loop goes on; if the failure comes after the adapter
							// row was added, that adapter keeps no matching configuration row.
							try {
								// network_adapter
								// "Index", "PhyAddr", "Description"
								// PhyAddr --> MACAddress
								// Description

								hAdapter = new Dictionary<string, string>();
								CimHelper.AddDataValue(hAdapter, "AdapterID", nIndex.ToString());
								CimHelper.AddDataValue(hAdapter, "MACAddress", pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.MAC]);
								CimHelper.AddDataValue(hAdapter, "Description", pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.Description]);
								alNetAdapters.Add(hAdapter);
								nIndex++;


								// network_adapter_configuration
								// "Description": "Intel(R) 82579LM Gigabit Network Connection"
								// "IPAddresses"
								// "HostName"
								// "MACAddress": "dc:4a:3e:12:7a:02"
								hConfig = new Dictionary<string, string>();
								CimHelper.AddDataValue(hConfig, "Description", pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.Description]);
								// Only the configuration MAC is lowercased; the adapter row above
								// keeps the MAC exactly as AMT returned it.
								CimHelper.AddDataValue(hConfig, "MACAddress", pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.MAC].ToLower());

								if (!string.IsNullOrEmpty(pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.IPAddr]) &&
									!pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.IPAddr].Equals("0.0.0.0")) {
									bool fFqdn = false;
									// IPAddress.Parse throws FormatException on an unparsable
									// string, which the per-entry catch absorbs, so the
									// configuration row is dropped while the adapter row stays.
									string ttFQDN = ResolveIP(IPAddress.Parse(pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.IPAddr]), ref fFqdn);
									// HostName is recorded only when ResolveIP leaves fFqdn false;
									// IPAddresses is recorded either way.
									if (!fFqdn) {
										CimHelper.AddDataValue(hConfig, "HostName", ttFQDN);
									}

									CimHelper.AddDataValue(hConfig, "IPAddresses", pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.IPAddr]);
								}

								alNACs.Add(hConfig);
							} catch (Exception e) {
								if (logger.IsErrorEnabled) {
									logger.ErrorFormat("{0} PrepareData, SNMPQueries.MAC, Exception: {1}", m_ScanIP, e.ToString());
								}
							}
						}
					}

					if (alNACs.Count != 0) {
						return true;
					}
				}
			} catch (Exception e) {
				if (logger.IsErrorEnabled) {
					logger.ErrorFormat("{0} PrepareData, PopulateAMTNetworkref, Exception: {1}", m_ScanIP, e.ToString());
				}
			}

            return false;
		}

		/// <summary>
		/// Each entry of the SNMP MAC query gives an adapter row whose AdapterID is the SNMP Index,
		/// plus a configuration row, and both rows carry the same normalized MAC.
		/// </summary>
		private bool PopulateSNMPNetwork(ref List<Dictionary<string, string>> alNACs, ref List<Dictionary<string, string>> alNetAdapters) {
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} PrepareData: PopulateSNMPNetwork started", m_ScanIP);
                }

                if (m_Snmp == NAScanEngineStatus.Untried) {
                    TrySNMP();
                }

                // Both the Succeeded status and the MAC key are needed before the lists are
                // cleared, so a failed or empty SNMP run leaves the caller's lists untouched.
                if (NAScanEngineStatus.Succeeded == m_Snmp
                    && snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.MAC)) {

                    alNetAdapters.Clear();
                    alNACs.Clear();

                    Dictionary<string, string> hAdapter;
                    foreach (Dictionary<string, string> pairs in snmpResults[NASnmpProbe.SNMPQueries.MAC]) {
                        try {
                            // network_adapter
                            // "Index", "PhyAddr", "Description"

                            hAdapter = new Dictionary<string, string>();
                            CimHelper.AddDataValue(hAdapter, "AdapterID", pairs["Index"]);

                            // A missing PhyAddr key throws KeyNotFoundException here, and a null
                            // value throws on ToLower; both are caught per entry before this
                            // adapter row is added.
                            string macSNMP = pairs["PhyAddr"].ToLower();
                            logger.DebugFormat("SNMP MAC address returned NetworkAdapterKeys is [{0}]", macSNMP);


                            string oMacAddress = "";
                            // Only a MAC string with no ':', '-' or '.' separator is handed to
                            // TryParseMAC; "dc:4a:3e:12:7a:02" goes straight to the else branch,
                            // and if parsing fails the lowercased raw value is stored.
                            if (!macSNMP.Contains(":") && !macSNMP.Contains("-") && !macSNMP.Contains(".")) {
                                if (TryParseMAC(macSNMP, out oMacAddress)) {
                                    logger.DebugFormat("SNMP Parses MAC address NetworkAdapterKeys is [{0}]", oMacAddress);
                                    CimHelper.AddDataValue(hAdapter, "MACAddress", oMacAddress.ToLower());
                                } else {
                                    CimHelper.AddDataValue(hAdapter, "MACAddress", pairs["PhyAddr"].ToLower());
                                }
                            } else {
                                CimHelper.AddDataValue(hAdapter, "MACAddress", pairs["PhyAddr"].ToLower());
                            }

                            CimHelper.AddDataValue(hAdapter, "Description", pairs["Description"]);
                            alNetAdapters.Add(hAdapter);


                            // network_adapter_configuration
                            // "Description": "Intel(R) 82579LM Gigabit Network Connection"
                            // "IPAddresses"
                            // "HostName"
                            // "MACAddress": "dc:4a:3e:12:7a:02"
                            Dictionary<string, string> hConfig = new Dictionary<string, string>();
                            CimHelper.AddDataValue(hConfig, "Description", pairs["Description"]);
                            // The same normalization is repeated for the configuration row, so its
                            // MAC matches the adapter row's.
                            string macSNMP_adapterCfg = pairs["PhyAddr"].ToLower();
                            logger.DebugFormat("SNMP MAC address returned is [{0}]", macSNMP_adapterCfg);


                            string resultMac = "";
                            if (!macSNMP_adapterCfg.Contains(":") && !macSNMP_adapterCfg.Contains("-") && !macSNMP_adapterCfg.Contains(".")) {
                                if (TryParseMAC(macSNMP_adapterCfg, out resultMac)) {
                                    logger.DebugFormat("SNMP Parses MAC address NetworkAdapterConfigurationKeys  is [{0}]", resultMac);
                                    CimHelper.AddDataValue(hConfig, "MACAddress", resultMac.ToLower());
                                } else {
                                    CimHelper.AddDataValue(hConfig, "MACAddress", pairs["PhyAddr"].ToLower());
                                }
                            } else {
                                CimHelper.AddDataValue(hConfig, "MACAddress", pairs["PhyAddr"].ToLower());
                            }

                            // AdapterType is recorded with a null value rather than left out; the
                            // cast gives the null literal a type for the call.
                            CimHelper.AddDataValue(hConfig, "AdapterType", (string)null);
                            if (!string.IsNullOrEmpty(pairs["IPAddr"])) {
                                bool fFqdn = false;
                                string ttFqdn = ResolveIP(IPAddress.Parse(pairs["IPAddr"]), ref fFqdn);
                                if (!fFqdn) {
                                    CimHelper.AddDataValue(hConfig, "HostName", ttFqdn);
                                }

                                CimHelper.AddDataValue(hConfig, "IPAddresses", pairs["IPAddr"].ToLower());
                            }

                            alNACs.Add(hConfig);
                        } catch (Exception e) {
                            if (logger.IsErrorEnabled) {
                                logger.ErrorFormat("{0} PrepareData, SNMPQueries.MAC, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                    }
                    if (alNACs.Count != 0) {
                        return true;
                    }
                }
            } catch (Exception e) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat("{0} PrepareData, PopulateSNMPNetwork, Exception: {1}", m_ScanIP, e.ToString());
                }
            }

            return false;
        }

		/// <summary>
		/// NetBIOS reports all MACs in one string; GetRealMAC finds the MAC of the scanned address,
		/// and that MAC's row alone receives the host name and scanned IP when several are listed.
		/// Rows are appended without clearing the lists.
		/// </summary>
		private bool PopulateNetbiosNetwork(ref List<Dictionary<string, string>> alNACs, ref List<Dictionary<string, string>> alNetAdapters) {
          	try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} PrepareData: PopulateNetbiosNetwork started", m_ScanIP);
                }

                if (m_NetBIOS == NAScanEngineStatus.Untried) {
					TryNetBios();
				}

				if (NAScanEngineStatus.Succeeded == m_NetBIOS
                    && nbtResults.ContainsKey(NANetBIOSProbe.NBT_ATTRIBUTES.MAC)
                    && !string.IsNullOrEmpty(nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.MAC])) {
					// Splitting on '|' and space with RemoveEmptyEntries turns
					// "aa:bb:cc:dd:ee:01|aa:bb:cc:dd:ee:02" into two entries and drops blanks from
					// doubled separators.
					char[] splitWith = new char[] { '|', ' ' };
					int adapterIndex = 0;
					string[] allMacs = nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.MAC].Split(splitWith, StringSplitOptions.RemoveEmptyEntries);

					bool doCheck = false;
					string realMAC = "";
					bool added = false;
					bool hasRealMAC = false;
					hasRealMAC = GetRealMAC(m_ipaddr, ref realMAC);
                    if (logger.IsDebugEnabled) {
                        logger.DebugFormat("{0} PrepareData: PopulateNetbiosNetwork started, hasRealMAC is {1}, RealMAC is {2} ", m_ScanIP, hasRealMAC, realMAC);
                    }

					// Matching is needed only when the real MAC is known and more than one MAC was
					// reported; with a single MAC that one is treated as the scanned adapter.
					doCheck = hasRealMAC && (1< allMacs.Length);

                    if (logger.IsDebugEnabled)
                    {
                       logger.DebugFormat("{0} PrepareData: PopulateNetbiosNetwork started, allMacs.Length is {1} ", m_ScanIP, allMacs.Length);
                    }

					foreach (string mac in allMacs) {
						
						// All-zero MACs make no rows but still advance the index, so AdapterID
						// keeps the position in the reported list: for [00:00:00:00:00:00, A] the
						// row for A gets ID 1.
						if (string.IsNullOrEmpty(mac) || mac.Equals("00:00:00:00:00:00")) {
							adapterIndex++;
							continue;
						}

						// In matching mode only the first MAC equal to realMAC, compared
						// case-sensitively, is marked; clearing hasRealMAC stops a repeated copy
						// from being marked again.
						if (doCheck) {
							added = false;
							if (hasRealMAC && mac.Equals(realMAC)) {
								added = true;
								hasRealMAC = false;
							}
						} else {
							added = true;
							if (!hasRealMAC) {
								realMAC = mac;
							}
						}
						
						Dictionary<string, string> hAdapter = new Dictionary<string, string>();
						CimHelper.AddDataValue(hAdapter, "AdapterID", adapterIndex.ToString());
						CimHelper.AddDataValue(hAdapter, "MACAddress", added ? realMAC.ToLower() : mac.ToLower());
						CimHelper.AddDataValue(hAdapter, "Description", "Unknown");
						alNetAdapters.Add(hAdapter);
						
						Dictionary<string, string> hConfig = new Dictionary<string, string>();
						CimHelper.AddDataValue(hConfig, "Description", "Unknown");

						bool fFqdn = false;
						if (added) {
							// Unlike the AMT and SNMP paths, HostName is written whatever
							// ResolveIP leaves in fFqdn.
							CimHelper.AddDataValue(hConfig, "HostName", ResolveIP(m_ipaddr, ref fFqdn));
							CimHelper.AddDataValue(hConfig, "IPAddresses", m_ScanIP);
						} else {
							CimHelper.AddDataValue(hConfig, "IPAddresses", "0.0.0.0");
						}
                     
						CimHelper.AddDataValue(hConfig, "MACAddress", added ? realMAC.ToLower() : mac.ToLower());

						alNACs.Add(hConfig);
						adapterIndex++;
					}


					if (alNACs.Count != 0) {
						return true;
					}
				}
			} catch (Exception e) {
                // There is no per-entry handler here, so one failure ends the loop and the method
                // returns false, while rows added before it stay in the lists; the exception is
                // logged only at debug level.
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateNetbiosNetwork Exception {1}", m_ScanIP, e.ToString());
                }
			}

            return false;
		}

		/// <summary>
		/// Each ARP table entry from the ping probe becomes an adapter row with a sequential
		/// AdapterID starting at 0 and a configuration row; every configuration row carries m_fqdn
		/// as HostName.
		/// </summary>
		private bool PopulatePingNetwork(ref List<Dictionary<string, string>> alNACs, ref List<Dictionary<string, string>> alNetAdapters) {
			try {
				if (logger.IsDebugEnabled) {
					logger.DebugFormat("{0} PrepareData: PopulatePingNetwork started", m_ScanIP);
				}

				if (m_Ping == NAScanEngineStatus.Untried) {
					TryPing();
				}

				if (NAScanEngineStatus.Succeeded == m_Ping
                    && pingResults != null
                    && pingResults.ContainsKey(NAPingProbe.PING_QUERIES.ARPTABLE)) {

					// The ARP list itself can be null, so it is checked separately from the key
					// lookup.
					List<Dictionary<NAPingProbe.PING_ATTRIBUTES, string>> icmpResults = pingResults[NAPingProbe.PING_QUERIES.ARPTABLE];
					if (icmpResults != null) {
						string ipAddr = null;
						string macAddr = null;
						int adapterIndex = 0;

						foreach (Dictionary<NAPingProbe.PING_ATTRIBUTES, string> icmp in icmpResults) {
							// A missing attribute key throws KeyNotFoundException, which stops the
							// whole loop through the outer catch and returns false.
							ipAddr = icmp[NAPingProbe.PING_ATTRIBUTES.IPADDRESS];
							macAddr = icmp[NAPingProbe.PING_ATTRIBUTES.MACADDRESS];

							Dictionary<string, string> hAdapter = new Dictionary<string, string>();
							CimHelper.AddDataValue(hAdapter, "AdapterID", adapterIndex.ToString());
							// The adapter MAC is stored as returned, while the configuration MAC
							// is lowercased; a null MAC throws on that ToLower after the adapter
							// row was already added.
							CimHelper.AddDataValue(hAdapter, "MACAddress", macAddr);
							CimHelper.AddDataValue(hAdapter, "Description", "Unknown");
							alNetAdapters.Add(hAdapter);

							Dictionary<string, string> hConfig = new Dictionary<string, string>();
							CimHelper.AddDataValue(hConfig, "Description", "Unknown");
							CimHelper.AddDataValue(hConfig, "MACAddress", macAddr.ToLower());
							CimHelper.AddDataValue(hConfig, "HostName", m_fqdn);
							CimHelper.AddDataValue(hConfig, "IPAddresses", ipAddr);
							alNACs.Add(hConfig);
							adapterIndex++;
						}

						if (alNACs.Count != 0) {
							return true;
						}
					}
				}
			} catch (Exception e) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulatePingNetwork Exception {1}", m_ScanIP, e.ToString());
                }
			}

            return false;
		}

		/// <summary>
		/// Writes one placeholder adapter and one placeholder configuration straight into tCims
		/// with "unknown" MAC and description, bound to the scanned IP and the name ResolveIP
		/// returns, with no fFqdn check.
		/// </summary>
		private void PopulateDefaultNetworkInfo() {
			Dictionary<string, string> hAdapter = new Dictionary<string, string>();
			CimHelper.AddDataValue(hAdapter, "AdapterID", "0");
			CimHelper.AddDataValue(hAdapter, "MACAddress", "unknown");
			CimHelper.AddDataValue(hAdapter, "Description", "unknown");
			CimHelper.AddCimDataTable(tCims,
										"NetworkAdapter",
										NetworkAdapterKeys.FIELDS,
										NetworkAdapterKeys.KEYS,
										hAdapter);

			// default network_adapter_configuration
			Dictionary<string, string> hConfig = new Dictionary<string, string>();
			CimHelper.AddDataValue(hConfig, "Description", "unknown");
			CimHelper.AddDataValue(hConfig, "MACAddress", "unknown");

			bool fFqdn = false;
			CimHelper.AddDataValue(hConfig, "HostName", ResolveIP(m_ipaddr, ref fFqdn));
			CimHelper.AddDataValue(hConfig, "IPAddresses", m_ScanIP);

			CimHelper.AddCimDataTable(tCims, 
										"NetworkAdapterConfiguration",
										NetworkAdapterConfigurationKeys.FIELDS,
										NetworkAdapterConfigurationKeys.KEYS,
										hConfig);
		}

		/// <summary>
		/// Tries sources in order and stops at the first that writes a Processor table; the SNMP
		/// result is not checked, so when all three fail no table is written. The "data_cpu "
		/// marker is appended to m_history before any attempt.
		/// </summary>
		private void PopulateProcessor() {
			if (logger.IsDebugEnabled) {
				logger.DebugFormat("{0} PrepareData: Processor", m_ScanIP);
			}
			m_history += "data_cpu ";

			if (PopulateWMIProcessor()) {
				return;
			}

			if (PopulateAMTProcessor()) {
				return;
			}

			PopulateSNMPProcessor();
		}

		/// <summary>
		/// This method never starts the WMI probe itself; it only reads wmiResults when m_Wmi
		/// already says Succeeded.
		/// </summary>
		private bool PopulateWMIProcessor() {
			try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMIProcessor", m_ScanIP);
                }

                if (NAScanEngineStatus.Succeeded == m_Wmi
					&& wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_Processor)) {
					ArrayList alCpus = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_Processor];
					if (alCpus != null) {
						if (logger.IsDebugEnabled) {
							logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_Processor({1})", m_ScanIP, alCpus.Count);
						}

						List<Dictionary<string, string>> alProcessor = new List<Dictionary<string, string>>();
                        Dictionary<string, string> hProcessor;
                        string processorId;
                        // The foreach casts each ArrayList element to NAProbeResults; an element
                        // of another type throws outside the per-entry try, so the outer catch
                        // returns false and no table is written.
                        foreach (NAProbeResults<string, string> ntSet in alCpus) {
							try {
								hProcessor = new Dictionary<string, string>();

								processorId = null;
								// Appending SocketDesignation makes two sockets that report the
								// same ProcessorId distinct: "ABC" with "CPU0" becomes "ABC-CPU0",
								// and without a socket it stays "ABC".
								if (!string.IsNullOrEmpty(ntSet["SocketDesignation"])) {
									processorId = ntSet["ProcessorId"] + "-" + ntSet["SocketDesignation"];
								} else {
									processorId = ntSet["ProcessorId"];
								}
								CimHelper.AddDataValue(hProcessor, "CPUID", ntSet["DeviceID"]);
                                CimHelper.AddDataValue(hProcessor, "MaxClockSpeed", RoundNumber(ntSet["MaxClockSpeed"], 10));
								CimHelper.AddDataValue(hProcessor, "Description", string.IsNullOrEmpty(ntSet["Description"])? "Other" : ntSet["Description"]);
								CimHelper.AddDataValue(hProcessor, "Name", ntSet["Name"]);
								CimHelper.AddDataValue(hProcessor, "ProcessorID", processorId);
                                CimHelper.AddDataValue(hProcessor, "NumberCpuCores", ntSet["NumberOfCores"]);
                                CimHelper.AddDataValue(hProcessor, "ProcessorType", ntSet["ProcessorType"]);

								alProcessor.Add(hProcessor);
							} catch (Exception e) {
                                if (logger.IsDebugEnabled) {
									logger.DebugFormat("{0} PrepareData, WQL_Win32_Processor, Exception: {1}", m_ScanIP, e.ToString());
								}
							}
						}

						// The table is written only if at least one row survived; otherwise false
						// lets PopulateProcessor move to AMT.
						if (alProcessor.Count != 0) {
							CimHelper.AddCimDataTable(tCims,
										"Processor",
										ProcessorKeys.FIELDS,
										ProcessorKeys.KEYS,
										alProcessor.ToArray());
							return true;
						}
					}
				}
			} catch (Exception e) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMIProcessor Exception {1}", m_ScanIP, e.ToString());
                }
			}

            return false;
		}

		/// <summary>
		/// AMT reports no device IDs, so CPUID is built as "CPU0", "CPU1" and so on; no core count
		/// is recorded on this path.
		/// </summary>
		private bool PopulateAMTProcessor() {
			try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateAMTProcessor", m_ScanIP);
                }

                if (m_Amt == NAScanEngineStatus.Untried) {
					TryAMTScan();
				}

				if (NAScanEngineStatus.Succeeded == m_Amt
					&& amtResults.ContainsKey(NAIntelAMTProbe.AMT_QUERIES.PROCESSOR)) {
					ArrayList alCpus = amtResults[NAIntelAMTProbe.AMT_QUERIES.PROCESSOR];
					if (alCpus != null) {
                        if (logger.IsDebugEnabled) {
							logger.DebugFormat("{0} PrepareData: AMT_QUERIES.PROCESSOR({1})", m_ScanIP, alCpus.Count);
						}

						List<Dictionary<string, string>> alProcessor = new List<Dictionary<string, string>>();
                        Dictionary<string, string> hProcessor;
                        int cyCPUCount = 0;
                        foreach (Dictionary<NAIntelAMTProbe.AMT_ATTRIBUTES, string> pairs in alCpus) {
							try {
								hProcessor = new Dictionary<string, string>();

								// The counter advances while building CPUID, before the other
								// lookups, so a failing entry still uses an ID: if the second
								// entry throws afterwards, the next row is CPU2.
								CimHelper.AddDataValue(hProcessor, "CPUID", string.Format("CPU{0}",cyCPUCount++));
								CimHelper.AddDataValue(hProcessor, "MaxClockSpeed", RoundNumber(pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.MaxSpeed], 10));
								CimHelper.AddDataValue(hProcessor, "Description", string.IsNullOrEmpty(pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.Description])? "Other" : pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.Description]);
								CimHelper.AddDataValue(hProcessor, "Name", pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.Model]);
								CimHelper.AddDataValue(hProcessor, "ProcessorID", pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.CPU_ID]);
								CimHelper.AddDataValue(hProcessor, "ProcessorType", pairs[NAIntelAMTProbe.AMT_ATTRIBUTES.CPUType]);

								alProcessor.Add(hProcessor);
							} catch (Exception e) {
                                if (logger.IsDebugEnabled) {
									logger.DebugFormat("{0} PrepareData, AMT_QUERIES.PROCESSOR, Exception: {1}", m_ScanIP, e.ToString());
								}
							}
						}

						if (alProcessor.Count != 0) {
							CimHelper.AddCimDataTable(tCims,
										"Processor",
										ProcessorKeys.FIELDS,
										ProcessorKeys.KEYS,
										alProcessor.ToArray());
							return true;
						}
					}
				}
			} catch (Exception e) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateAMTProcessor Exception {1}", m_ScanIP, e.ToString());
                }
			}

            return false;
		}

		/// <summary>
		/// SNMP gives only an index and a description per CPU, so Name repeats the description,
		/// ProcessorType is the fixed "2", ProcessorID is the SNMP Index and CPUID is a synthetic
		/// sequence.
		/// </summary>
		private bool PopulateSNMPProcessor() {
			try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPProcessor", m_ScanIP);
                }

                if (m_Snmp == NAScanEngineStatus.Untried) {
					TrySNMP();
				}

				if (NAScanEngineStatus.Succeeded == m_Snmp
					&& snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.CPU)) {
					List<Dictionary<string, string>> alProcessor = new List<Dictionary<string, string>>();

                    Dictionary<string, string> hProcessor;
                    int cyCPUCount = 0;
                    foreach(Dictionary<string, string> pairs in snmpResults[NASnmpProbe.SNMPQueries.CPU])
                    {
                        try
                        {
                            hProcessor = new Dictionary<string, string>();

                            CimHelper.AddDataValue(hProcessor, "CPUID", string.Format("CPU{0}", cyCPUCount++));
                            // Description falls back to "Other" when empty, while Name keeps the
                            // raw value even if it is empty.
                            CimHelper.AddDataValue(hProcessor, "Description", string.IsNullOrEmpty(pairs["Description"]) ? "Other" : pairs["Description"]);
                            CimHelper.AddDataValue(hProcessor, "Name", pairs["Description"]);
                            CimHelper.AddDataValue(hProcessor, "ProcessorType", "2");
                            CimHelper.AddDataValue(hProcessor, "ProcessorID", pairs["Index"]);

                            alProcessor.Add(hProcessor);
                        }
                        catch (System.Exception e) {
                            if (logger.IsDebugEnabled) {
                                logger.DebugFormat("{0} PrepareData, SNMPQueries.CPU, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                    }

                    if (alProcessor.Count != 0)
                    {
                        CimHelper.AddCimDataTable(tCims,
                                    "Processor",
                                    ProcessorKeys.FIELDS,
                                    ProcessorKeys.KEYS,
                                    alProcessor.ToArray());
                        return true;
                    }
				}
			} catch (Exception e) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPProcessor Exception {1}", m_ScanIP, e.ToString());
                }
			}

            return false;
		}

		/// <summary>
		/// Application data comes from WMI first; SNMP is tried only when the WMI method returns
		/// false, and the SNMP result is not checked.
		/// </summary>
		private void PopulateApplication() {
            if (logger.IsDebugEnabled) {
                logger.DebugFormat("{0} PrepareData: PopulateApplication", m_ScanIP);
            }

            if (PopulateWMIApplication()) {
                return;
            }

            PopulateSNMPApplication();
		}

	}
}
