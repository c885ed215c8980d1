using System;
using System.Collections;
using System.Text;
using Org.Snmp.Snmp_pp;
using SolarWinds.Net.SNMP;

namespace dradaria.agent.module.snmp.v3support
{
    /// <summary>SNMP v1/v2c settings of a target: community, port, timeout (milliseconds) and retries.</summary>
    public class SnmpV2V1Config
    {
        public int Port = 161;
        public string ReadCommunityString = "public";
        public string WriteCommunityString = "public";
        public string SnmpVersion = "1";
        public int DefaultTimeout = 1000;
        public int DefaultTries = 1;
        public string TargetUri;
    }

    /// <summary>SNMPv3 settings of a target (timeout in milliseconds).</summary>
    public class SnmpV3Config
    {
        public string SnmpContextName;
        public string SnmpV3UserName;
        public string SnmpV3AuthPassword;
        public string SnmpV3AuthTypeStr;
        public string SnmpV3EncryptionPassword;
        public string SnmpV3EncryptionTypeStr;
        public uint SnmpV3Port = 161;
        public uint SnmpV3Retry = 1;
        public uint SnmpV3Timeout = 3000;
        public string TargetUri;
    }

    /// <summary>Which SNMP version a client speaks ("1", "2" or "3") and the settings for it.</summary>
    public class SnmpConfigV3Support
    {
        public string SnmpVersion = "1";
        public SnmpV2V1Config V2V1 = new SnmpV2V1Config();
        public SnmpV3Config V3 = new SnmpV3Config();
    }

    /// <summary>
    /// The agent's SNMP client: GET of one OID, and walks of a table column (GETNEXT) for its indexes.
    /// v1 and v2c go through Org.Snmp.Snmp_pp; v3 goes through SolarWinds.Net.SNMP. A failed request
    /// (timeout, error-status, refused) throws; a v2c exception value (noSuchObject ...) is returned as
    /// the value's text, as the SNMP library gives it.
    /// </summary>
    public class SnmpClientV3Support
    {
        private readonly SnmpConfigV3Support cfg;

        public SnmpClientV3Support(SnmpConfigV3Support cfg)
        {
            this.cfg = cfg;
        }

        public SnmpConfigV3Support Cfg
        {
            get { return cfg; }
        }

        /// <summary>The value of oid.</summary>
        public string snmpGet(string oid)
        {
            return Request(PduType.Get, oid).Value;
        }

        /// <summary>The value of oid; with asText an octet string given as hex ("41 42 00") is turned into its text.</summary>
        public string snmpGet(string oid, bool asText)
        {
            string value = snmpGet(oid);
            return asText ? HexToText(value) : value;
        }

        /// <summary>The indexes of the rows under column baseOid (what follows "baseOid." in each OID of the walk).</summary>
        public void getIndex(string baseOid, out ArrayList indexes)
        {
            indexes = new ArrayList();
            foreach (string[] row in Walk(baseOid))
            {
                indexes.Add(row[0]);
            }
        }

        /// <summary>The index of the first row of column columnOid whose value is targetValue.</summary>
        public string lookupTargetValue(string columnOid, string targetValue)
        {
            foreach (string[] row in Walk(columnOid))
            {
                if (string.Equals(row[1].TrimStart('.'), targetValue.TrimStart('.'), StringComparison.OrdinalIgnoreCase))
                {
                    return row[0];
                }
            }
            throw new SnmpException(SnmpError.NoSuchName, 0, "No row of " + columnOid + " holds " + targetValue);
        }

        /// <summary>The rows (index, value) of a column, by GETNEXT until the walk leaves the column.</summary>
        private ArrayList Walk(string baseOid)
        {
            string prefix = baseOid.Trim().TrimStart('.') + ".";
            ArrayList rows = new ArrayList();
            string current = prefix.TrimEnd('.');
            while (true)
            {
                KeyValuePair next;
                try
                {
                    next = Request(PduType.GetNext, current);
                }
                catch (SnmpException e)
                {
                    if (e.Error == SnmpError.NoSuchName) break;   // v1: end of the MIB
                    throw;
                }
                if (!next.Oid.StartsWith(prefix, StringComparison.Ordinal) || next.IsException || next.Oid == current)
                {
                    break;
                }
                rows.Add(new[] { next.Oid.Substring(prefix.Length), next.Value });
                current = next.Oid;
            }
            return rows;
        }

        private struct KeyValuePair
        {
            public string Oid;
            public string Value;
            public bool IsException;
        }

        private KeyValuePair Request(PduType type, string oid)
        {
            if (cfg.SnmpVersion == "3")
            {
                return RequestV3(type, oid);
            }
            using (Snmp snmp = new Snmp(false))
            {
                SnmpV2V1Config v = cfg.V2V1;
                CTarget target = new CTarget(new UdpAddress(v.TargetUri ?? cfg.V3.TargetUri, v.Port),
                    cfg.SnmpVersion == "2" ? SnmpVersion.Ver2 : SnmpVersion.Ver1,
                    v.ReadCommunityString, v.WriteCommunityString, v.DefaultTries, v.DefaultTimeout);
                Pdu response = snmp.Invoke(new Pdu(type, new Oid(oid)), target);
                Vb vb = response.Vbs[0];
                return new KeyValuePair { Oid = vb.Oid.ToString(), Value = vb.Value.ToString(), IsException = vb.Value is SnmpExceptionStatus };
            }
        }

        private KeyValuePair RequestV3(PduType type, string oid)
        {
            SnmpV3Config v = cfg.V3;
            SNMPRequest request = new SNMPRequest();
            request.IPAddress = v.TargetUri;
            request.TargetPort = (int)v.SnmpV3Port;
            request.Timeout = TimeSpan.FromMilliseconds(v.SnmpV3Timeout);
            request.Retries = (int)v.SnmpV3Retry;
            request.SNMPVersion = 3;
            request.SessionHandle.Username = v.SnmpV3UserName;
            request.SessionHandle.ContextName = v.SnmpContextName;
            request.SessionHandle.AuthPassword = v.SnmpV3AuthPassword;
            request.SessionHandle.PrivacyPassword = v.SnmpV3EncryptionPassword;
            request.QueryType = type == PduType.GetNext ? SNMPQueryType.GetNext : SNMPQueryType.Get;
            request.OIDs.Add(oid);
            using (SNMPManager manager = new SNMPManager())
            {
                SNMPResponse response = manager.Query(request);
                if (response.ErrorNumber != 0 || response.OIDs.Count == 0)
                {
                    throw new SnmpException(response.ErrorNumber == 2 ? SnmpError.NoSuchName : SnmpError.GenErr, 0,
                        "SNMPv3 request for " + oid + " failed: " + response.ErrorDescription);
                }
                COID value = response.OIDs[0];
                bool exception = value.ValueType == SNMPValueType.NoSuchObject || value.ValueType == SNMPValueType.NoSuchInstance
                    || value.ValueType == SNMPValueType.EndOfMibView;
                return new KeyValuePair { Oid = value.OID, Value = value.Value, IsException = exception };
            }
        }

        /// <summary>"41 42 00" to "AB" (trailing NULs dropped); anything else is returned as it is.</summary>
        private static string HexToText(string value)
        {
            if (string.IsNullOrEmpty(value) || !System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9A-F]{2}( [0-9A-F]{2})*$"))
            {
                return value;
            }
            string[] parts = value.Split(' ');
            byte[] bytes = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                bytes[i] = Convert.ToByte(parts[i], 16);
            }
            return Encoding.UTF8.GetString(bytes).TrimEnd('\0');
        }
    }
}
