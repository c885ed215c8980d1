using System;
using System.Collections.Generic;
using System.Globalization;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.module.asset
{
    /// <summary>
    /// Builds the CIM tables of an asset scan: each table has its field names (FIELDS of its key class), its key
    /// fields and records whose values follow the field order (a field a record lacks is null). Records added to a
    /// table that is already there are appended to it.
    /// </summary>
    public static class CimHelper
    {
        public static void AddDataValue(this Dictionary<string, string> data, string name, string value)
        {
            data[name] = value;
        }

        /// <summary>The value of name in data, or null.</summary>
        public static string FindDataValue(Dictionary<string, string> data, string name)
        {
            string value;
            return data.TryGetValue(name, out value) ? value : null;
        }

        public static void AddCimDataTable(this List<T_CimData> tCims, string tableName, string[] fields, string[] keys, Dictionary<string, string> data)
        {
            AddCimDataTable(tCims, tableName, fields, keys, new[] { data });
        }

        public static void AddCimDataTable(this List<T_CimData> tCims, string tableName, string[] fields, string[] keys, Dictionary<string, string>[] data)
        {
            List<T_CimRecord> records = new List<T_CimRecord>();
            foreach (Dictionary<string, string> item in data)
            {
                string[] values = new string[fields.Length];
                for (int i = 0; i < fields.Length; i++)
                {
                    values[i] = FindDataValue(item, fields[i]);
                }
                records.Add(new T_CimRecord { cimValueFields = values });
            }

            foreach (T_CimData table in tCims)
            {
                if (table.cimTableName == tableName)
                {
                    records.InsertRange(0, table.cimRecords);
                    table.cimRecords = records.ToArray();
                    return;
                }
            }
            tCims.Add(new T_CimData { cimTableName = tableName, cimFieldNames = fields, cimKeyNames = keys, cimRecords = records.ToArray() });
        }

        /// <summary>What the server gets for one device.</summary>
        public static T_AssetData CreateRemoteAssetData(string hostName, string scanIP, string fqdn, T_CimData[] tCims, T_KeyValuePair[] keyValuePairs)
        {
            return new T_AssetData
            {
                HostName = hostName,
                ScanIP = scanIP,
                FQDN = fqdn,
                CimData = tCims,
                Properties = keyValuePairs
            };
        }

        /// <summary>The asset data as text lines, one per value ("table[record].field = value").</summary>
        public static string[] OutputAssetData(T_AssetData asset)
        {
            List<string> lines = new List<string>();
            lines.Add(string.Format("HostName = {0}, ScanIP = {1}, FQDN = {2}", asset.HostName, asset.ScanIP, asset.FQDN));
            if (asset.Properties != null)
            {
                foreach (T_KeyValuePair pair in asset.Properties)
                {
                    lines.Add(string.Format("property {0} = {1}", pair.Key, pair.Value));
                }
            }
            if (asset.CimData != null)
            {
                foreach (T_CimData table in asset.CimData)
                {
                    lines.Add(string.Format("table {0}: {1} record(s), keys {2}", table.cimTableName, table.cimRecords.Length, string.Join(",", table.cimKeyNames)));
                    for (int r = 0; r < table.cimRecords.Length; r++)
                    {
                        for (int f = 0; f < table.cimFieldNames.Length; f++)
                        {
                            string value = table.cimRecords[r].cimValueFields[f];
                            if (value != null)
                            {
                                lines.Add(string.Format("  {0}[{1}].{2} = {3}", table.cimTableName, r, table.cimFieldNames[f], value));
                            }
                        }
                    }
                }
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Windows reports the BIOS UUID of a VMware virtual machine with the first three groups in little-endian
        /// order; VMware (and the server) use the byte order of the SMBIOS: those groups are turned back here for
        /// VMware UUIDs (564D... and 42... once reordered). Other UUIDs are returned as they are.
        /// </summary>
        public static string reorderVMwareUUID(string uuid)
        {
            string[] groups = uuid.Trim().Split('-');
            if (groups.Length != 5 || groups[0].Length != 8 || groups[1].Length != 4 || groups[2].Length != 4)
            {
                return uuid;
            }
            string first = SwapBytes(groups[0]);
            if (!first.StartsWith("564D", StringComparison.OrdinalIgnoreCase) && !first.StartsWith("42", StringComparison.OrdinalIgnoreCase))
            {
                return uuid;
            }
            return string.Join("-", new[] { first, SwapBytes(groups[1]), SwapBytes(groups[2]), groups[3], groups[4] });
        }

        private static string SwapBytes(string hex)
        {
            char[] result = new char[hex.Length];
            for (int i = 0; i < hex.Length; i += 2)
            {
                result[hex.Length - 2 - i] = hex[i];
                result[hex.Length - 1 - i] = hex[i + 1];
            }
            return new string(result);
        }

        /// <summary>A date from a device's clock: kept when it lies between 1970 and now, else now.</summary>
        public static DateTime ValidateDate(DateTime date)
        {
            if (date < new DateTime(1970, 1, 1) || date > DateTime.Now)
            {
                return DateTime.Now;
            }
            return date;
        }

        public static string DtTm_ToString_InvariantCulture(this DateTime date, string format)
        {
            return date.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
