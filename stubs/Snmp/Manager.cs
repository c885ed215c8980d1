// Stand-in for the SNMP library the agent uses, written for this project (not the vendor's code).
// SolarWinds.Net.SNMP: the request/response face the asset scanner calls. SNMP v1 and v2c are
// carried out; a request for SNMPv3 gets a failed response (ErrorNumber != 0) without any traffic.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using SolarWinds.SNMP.ASNTypes;
using SolarWinds.SNMP.Messages;
using SolarWinds.SNMP.SNMPTypes;
using SolarWinds.SNMPComponent;

namespace SolarWinds.Net.SNMP
{
    public enum SNMPQueryType
    {
        Get,
        GetNext
    }

    public enum SNMPValueType
    {
        Null,
        Integer,
        OctetString,
        ObjectID,
        IPAddress,
        Counter32,
        Gauge32,
        TimeTicks,
        Counter64,
        NoSuchObject,
        NoSuchInstance,
        EndOfMibView
    }

    // Both spellings are used by the agent's files (N-Central vs. Agent/Modules NAAssetScanner.cs).
    public enum SNMPv3SecurityOption
    {
        noAuthNoPriv,
        authNoPriv,
        authPriv,
        NO_AUTH_NO_PRIV = noAuthNoPriv,
        AUTH_NO_PRIV = authNoPriv,
        AUTH_PRIV = authPriv
    }

    public enum SNMPAuth
    {
        none,
        MD5,
        SHA1,
        NONE = none
    }

    public enum SNMPPriv
    {
        none,
        DES56,
        AES128,
        AES192,
        AES256,
        NONE = none
    }

    /// <summary>SNMPv3 settings of a request. They are kept but never used: SNMPv3 requests are refused.</summary>
    public class SNMPSessionHandle
    {
        private string privacyPassword = "";

        public string Username { get; set; } = "";
        public string ContextName { get; set; } = "";
        public SNMPv3SecurityOption SecurityFlag { get; set; }
        public SNMPAuth AuthType { get; set; }
        public string AuthPassword { get; set; } = "";
        public SNMPPriv PrivacyType { get; set; }
        public string PrivacyPassword { get { return privacyPassword; } set { privacyPassword = value ?? ""; } }
        /// <summary>The same value as PrivacyPassword (the callers set one and read the other).</summary>
        public string EncryptionPassword { get { return privacyPassword; } set { privacyPassword = value ?? ""; } }
        public string SessionState { get; internal set; } = "None";
    }

    public class SNMPRequest
    {
        public string IPAddress { get; set; }
        public int TargetPort { get; set; } = 161;
        /// <summary>Local UDP port to send from; 0 picks a free one.</summary>
        public int SourcePort { get; set; }
        /// <summary>Time to wait for a response to each attempt.</summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(3);
        /// <summary>Attempts made after the first one times out.</summary>
        public int Retries { get; set; } = 1;
        /// <summary>1 (v1), 2 (v2c) or 3 (v3, refused).</summary>
        public int SNMPVersion { get; set; } = 1;
        /// <summary>Community string for v1/v2c.</summary>
        public string Community { get; set; } = "public";
        public SNMPQueryType QueryType { get; set; }
        /// <summary>Kept for GETBULK, which this stand-in does not send.</summary>
        public int MaxReps { get; set; } = 10;
        public List<string> OIDs { get; } = new List<string>();
        /// <summary>The request-id of the last message sent for this request.</summary>
        public int RequestID { get; internal set; }
        public SNMPSessionHandle SessionHandle { get; } = new SNMPSessionHandle();
    }

    public class COID
    {
        internal COID(string oid, string value, SNMPValueType valueType)
        {
            OID = oid;
            Value = value;
            ValueType = valueType;
        }

        public string OID { get; }
        public string Value { get; }
        public SNMPValueType ValueType { get; }

        public override string ToString() { return OID + " = " + Value; }
    }

    public class SNMPResponse
    {
        internal const int ErrorTimeout = -1, ErrorUnsupported = -2, ErrorLocal = -3;

        public DateTime TimeStamp { get; internal set; } = DateTime.Now;
        /// <summary>The error-status field of the agent's response (0 = noError).</summary>
        public int SNMPErrorStatus { get; internal set; }
        /// <summary>0 on success; the agent's error-status (1..18) when it reports one; -1 timeout;
        /// -2 unsupported version (SNMPv3 is refused); -3 local error (bad OID or address, socket error).</summary>
        public int ErrorNumber { get; internal set; }
        public string ErrorDescription { get; internal set; } = "";
        public List<COID> OIDs { get; } = new List<COID>();

        internal SNMPResponse Fail(int number, string description)
        {
            ErrorNumber = number;
            ErrorDescription = description;
            return this;
        }
    }

    public class SNMPManager : IDisposable
    {
        private bool disposed;

        public SNMPResponse Query(SNMPRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (disposed) throw new ObjectDisposedException("SNMPManager");
            var response = new SNMPResponse();
            int version;
            switch (request.SNMPVersion)
            {
                case 1: version = WireVersion.V1; break;
                case 2: version = WireVersion.V2c; break;
                case 3:
                    request.SessionHandle.SessionState = "Refused";
                    return response.Fail(SNMPResponse.ErrorUnsupported, "SNMPv3 is not supported by this SNMP library stand-in");
                default:
                    return response.Fail(SNMPResponse.ErrorUnsupported, "Unknown SNMP version " + request.SNMPVersion);
            }
            if (request.OIDs.Count == 0) return response.Fail(SNMPResponse.ErrorLocal, "No OIDs in the request");
            byte tag = request.QueryType == SNMPQueryType.GetNext ? PduTag.GetNext : PduTag.Get;

            try
            {
                request.RequestID = UdpExchange.NextRequestId();
                SnmpReply reply = UdpExchange.Run(request.IPAddress, request.TargetPort, version, request.Community, tag,
                    request.OIDs, (int)Math.Min(request.Timeout.TotalMilliseconds, int.MaxValue),
                    request.Retries, request.SourcePort, request.RequestID);
                response.TimeStamp = DateTime.Now;
                if (reply == null)
                    return response.Fail(SNMPResponse.ErrorTimeout, "Timeout: no response from " + request.IPAddress + ":" + request.TargetPort);
                response.SNMPErrorStatus = reply.ErrorStatus;
                if (reply.ErrorStatus != 0)
                    return response.Fail(reply.ErrorStatus, "Agent reported error-status " + reply.ErrorStatus + " at index " + reply.ErrorIndex);
                foreach (VarBind vb in reply.VarBinds)
                    response.OIDs.Add(new COID(vb.Oid, vb.Value.ToString(), TypeOf(vb.Value.Tag)));
                return response;
            }
            catch (Exception e) when (e is SocketException || e is ArgumentException || e is FormatException)
            {
                return response.Fail(SNMPResponse.ErrorLocal, e.Message);
            }
        }

        private static SNMPValueType TypeOf(byte tag)
        {
            switch (tag)
            {
                case Ber.Null: return SNMPValueType.Null;
                case Ber.Integer: return SNMPValueType.Integer;
                case Ber.ObjectId: return SNMPValueType.ObjectID;
                case Ber.IpAddress: return SNMPValueType.IPAddress;
                case Ber.Counter32: return SNMPValueType.Counter32;
                case Ber.Gauge32: return SNMPValueType.Gauge32;
                case Ber.TimeTicks: return SNMPValueType.TimeTicks;
                case Ber.Counter64: return SNMPValueType.Counter64;
                case Ber.NoSuchObject: return SNMPValueType.NoSuchObject;
                case Ber.NoSuchInstance: return SNMPValueType.NoSuchInstance;
                case Ber.EndOfMibView: return SNMPValueType.EndOfMibView;
                default: return SNMPValueType.OctetString;   // OCTET STRING, Opaque and anything unknown
            }
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
