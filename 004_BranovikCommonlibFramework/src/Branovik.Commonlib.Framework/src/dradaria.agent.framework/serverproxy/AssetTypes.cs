using System;

namespace dradaria.agent.framework.serverproxy
{
    // Data types of the central server's SOAP contract: asset discovery results.

    /// <summary>What discovery found about one device: its names and its CIM tables.</summary>
    [Serializable]
    public class T_AssetData
    {
        public string HostName { get; set; }
        public string ScanIP { get; set; }
        public string FQDN { get; set; }
        public T_CimData[] CimData { get; set; }
        public T_KeyValuePair[] Properties { get; set; }
    }

    /// <summary>One CIM table (e.g. "ComputerSystem"): its field names, the key fields and the records.</summary>
    [Serializable]
    public class T_CimData
    {
        public string cimTableName { get; set; }
        public string[] cimFieldNames { get; set; }
        public string[] cimKeyNames { get; set; }
        public T_CimRecord[] cimRecords { get; set; }
    }

    /// <summary>One record of a CIM table: the values in the order of the table's field names.</summary>
    [Serializable]
    public class T_CimRecord
    {
        public string[] cimValueFields { get; set; }
    }

    /// <summary>The CIM tables a collector gathered, with the error it met, if any.</summary>
    [Serializable]
    public class T_CimHolder
    {
        public T_CimData[] CimDataArray { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>Whether the collected tables hold one named tableName.</summary>
        public bool HasTable(string tableName)
        {
            if (CimDataArray == null) return false;
            foreach (T_CimData table in CimDataArray)
            {
                if (table.cimTableName == tableName) return true;
            }
            return false;
        }
    }
}
