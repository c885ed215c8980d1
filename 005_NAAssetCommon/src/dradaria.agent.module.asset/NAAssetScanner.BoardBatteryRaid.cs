using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using dradaria.agent.probe;

namespace dradaria.agent.module.asset
{
    // The Populate steps of Scan that no other piece of NAAssetScanner holds.
    public partial class NAAssetScanner
    {
        #region WMI Battery, MotherBoard and Wireless profile

        private void PopulateBattery()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateBattery", m_ScanIP);
                m_history += "data_battery ";
                if (NAScanEngineStatus.Succeeded == m_Wmi && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_Battery))
                {
                    ArrayList array = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_Battery];
                    List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
                    foreach (NAProbeResults<string, string> values in array)
                    {
                        try
                        {
                            Dictionary<string, string> map = new Dictionary<string, string>();
                            CimHelper.AddDataValue(map, "DeviceID", values["DeviceID"]);
                            CimHelper.AddDataValue(map, "Name", values["Name"]);
                            CimHelper.AddDataValue(map, "Chemistry", values["Chemistry"]);
                            CimHelper.AddDataValue(map, "DesignCapacity", values["DesignCapacity"]);
                            CimHelper.AddDataValue(map, "FullChargeCapacity", values["FullChargeCapacity"]);
                            CimHelper.AddDataValue(map, "Status", values["BatteryStatus"]);
                            list.Add(map);
                        }
                        catch (Exception e)
                        {
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, PopulateBattery, Exception: {1}", m_ScanIP, e.ToString());
                        }
                    }
                    if (list.Count > 0)
                        CimHelper.AddCimDataTable(tCims, "Battery", BatteryKeys.FIELDS, BatteryKeys.KEYS, list.ToArray());
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateBattery Exception {1}", m_ScanIP, e.ToString());
            }
        }

        private void PopulateMotherBoard()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateMotherBoard", m_ScanIP);
                m_history += "data_motherboard ";
                if (NAScanEngineStatus.Succeeded == m_Wmi && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_BaseBoard))
                {
                    ArrayList array = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_BaseBoard];
                    List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
                    foreach (NAProbeResults<string, string> values in array)
                    {
                        try
                        {
                            Dictionary<string, string> map = new Dictionary<string, string>();
                            CimHelper.AddDataValue(map, "Manufacturer", FilterAscii(values["Manufacturer"]));
                            CimHelper.AddDataValue(map, "Product", FilterAscii(values["Product"]));
                            CimHelper.AddDataValue(map, "SerialNumber", FilterAscii(values["SerialNumber"]));
                            CimHelper.AddDataValue(map, "Version", FilterAscii(values["Version"]));
                            list.Add(map);
                        }
                        catch (Exception e)
                        {
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, PopulateMotherBoard, Exception: {1}", m_ScanIP, e.ToString());
                        }
                    }
                    if (list.Count > 0)
                        CimHelper.AddCimDataTable(tCims, "MotherBoard", MotherBoardKeys.FIELDS, MotherBoardKeys.KEYS, list.ToArray());
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateMotherBoard Exception {1}", m_ScanIP, e.ToString());
            }
        }

        private void PopulateWirelessProfile()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateWirelessProfile", m_ScanIP);
                m_history += "data_wireless ";
                if (NAScanEngineStatus.Succeeded == m_Wmi && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_MSNdis_80211_ServiceSetIdentifier))
                {
                    ArrayList array = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_MSNdis_80211_ServiceSetIdentifier];
                    List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
                    foreach (NAProbeResults<string, string> values in array)
                    {
                        try
                        {
                            // Ndis80211SsId: a 4 byte length, then the SSID's bytes
                            byte[] ssid = Convert.FromBase64String(values["Ndis80211SsId"]);
                            int length = Math.Min(BitConverter.ToInt32(ssid, 0), ssid.Length - 4);
                            if (length <= 0) continue;
                            Dictionary<string, string> map = new Dictionary<string, string>();
                            CimHelper.AddDataValue(map, "Adapter", values["InstanceName"]);
                            CimHelper.AddDataValue(map, "SSID", Encoding.UTF8.GetString(ssid, 4, length));
                            list.Add(map);
                        }
                        catch (Exception e)
                        {
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, PopulateWirelessProfile, Exception: {1}", m_ScanIP, e.ToString());
                        }
                    }
                    if (list.Count > 0)
                        CimHelper.AddCimDataTable(tCims, "WirelessProfile", WirelessProfileKeys.FIELDS, WirelessProfileKeys.KEYS, list.ToArray());
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateWirelessProfile Exception {1}", m_ScanIP, e.ToString());
            }
        }

        #endregion

        #region SNMP RAID, Dell RAID controller battery and Interface

        private void PopulateRAID()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateRAID", m_ScanIP);
                m_history += "data_raid ";
                if (NAScanEngineStatus.Untried == m_Snmp) TrySNMPIntMib();
                if (NAScanEngineStatus.Succeeded == m_Snmp && snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.RAID))
                {
                    List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
                    foreach (Dictionary<string, string> values in snmpResults[NASnmpProbe.SNMPQueries.RAID])
                    {
                        try
                        {
                            Dictionary<string, string> map = new Dictionary<string, string>();
                            CimHelper.AddDataValue(map, "controllername", values["controllername"]);
                            CimHelper.AddDataValue(map, "serialnumber", values["serialnumber"]);
                            list.Add(map);
                        }
                        catch (Exception e)
                        {
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, SNMPQueries.RAID, Exception: {1}", m_ScanIP, e.ToString());
                        }
                    }
                    CimHelper.AddCimDataTable(tCims, "RAIDBattery", RAIDKeys.FIELDS, RAIDKeys.KEYS, list.ToArray());
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateRAID Exception {1}", m_ScanIP, e.ToString());
            }
        }

        private void PopulateDellRAIDControllerBattery()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateDellRAIDControllerBattery", m_ScanIP);
                m_history += "data_dellraidbattery ";
                if (NAScanEngineStatus.Untried == m_Snmp) TrySNMPIntMib();
                if (NAScanEngineStatus.Succeeded == m_Snmp && snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.DELLRAIDCONTROLLERBATTERY))
                {
                    List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
                    foreach (Dictionary<string, string> values in snmpResults[NASnmpProbe.SNMPQueries.DELLRAIDCONTROLLERBATTERY])
                    {
                        try
                        {
                            Dictionary<string, string> map = new Dictionary<string, string>();
                            CimHelper.AddDataValue(map, "batteryindex", values["batteryindex"]);
                            CimHelper.AddDataValue(map, "controllerindex", values["controllerindex"]);
                            list.Add(map);
                        }
                        catch (Exception e)
                        {
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, SNMPQueries.DELLRAIDCONTROLLERBATTERY, Exception: {1}", m_ScanIP, e.ToString());
                        }
                    }
                    CimHelper.AddCimDataTable(tCims, "DellRaidBattery", DellRAIDControllerBatteryKeys.FIELDS, DellRAIDControllerBatteryKeys.KEYS, list.ToArray());
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateDellRAIDControllerBattery Exception {1}", m_ScanIP, e.ToString());
            }
        }

        private void PopulateInterface()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateInterface", m_ScanIP);
                m_history += "data_interface ";
                if (NAScanEngineStatus.Untried == m_Snmp) TrySNMPIntMib();
                if (NAScanEngineStatus.Succeeded == m_Snmp && snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.INT))
                {
                    List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
                    foreach (Dictionary<string, string> values in snmpResults[NASnmpProbe.SNMPQueries.INT])
                    {
                        try
                        {
                            Dictionary<string, string> map = new Dictionary<string, string>();
                            CimHelper.AddDataValue(map, "Index", values["Index"]);
                            CimHelper.AddDataValue(map, "Descr", values["Descr"]);
                            CimHelper.AddDataValue(map, "Type", values["Type"]);
                            CimHelper.AddDataValue(map, "ifAlias", values["ifAlias"]);
                            CimHelper.AddDataValue(map, "ifSpeed", values["ifSpeed"]);
                            list.Add(map);
                        }
                        catch (Exception e)
                        {
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, SNMPQueries.INT, Exception: {1}", m_ScanIP, e.ToString());
                        }
                    }
                    CimHelper.AddCimDataTable(tCims, "Interface", InterfaceKeys.FIELDS, InterfaceKeys.KEYS, list.ToArray());
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateInterface Exception {1}", m_ScanIP, e.ToString());
            }
        }

        #endregion
    }
}
