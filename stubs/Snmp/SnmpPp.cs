// Stand-in for the SNMP library the agent uses, written for this project (not the vendor's code).
// Org.Snmp.Snmp_pp: the session/target/PDU face the asset scanner uses for SNMP v1 and v2c.
// Failures (timeout, an error-status from the agent, a bad OID or address) are thrown as SnmpException.
using System;
using SolarWinds.SNMP.ASNTypes;
using SolarWinds.SNMP.Messages;
using SolarWinds.SNMP.SNMPTypes;
using SolarWinds.SNMP.ValueRange;
using SolarWinds.SNMPComponent;

namespace Org.Snmp.Snmp_pp
{
    public enum SnmpVersion
    {
        Ver1,
        Ver2
    }

    public enum PduType
    {
        Get,
        GetNext
    }

    /// <summary>Value kinds; each member's number is the BER tag of that type.</summary>
    public enum SmiSyntax
    {
        SMI_INT32 = 0x02,
        SMI_OCTETS = 0x04,
        SMI_NULL = 0x05,
        SMI_OID = 0x06,
        SMI_IPADDRESS = 0x40,
        SMI_COUNTER32 = 0x41,
        SMI_GAUGE32 = 0x42,
        SMI_TIMETICKS = 0x43,
        SMI_COUNTER64 = 0x46,
        SMI_NOSUCHOBJECT = 0x80,
        SMI_NOSUCHINSTANCE = 0x81,
        SMI_ENDOFMIBVIEW = 0x82
    }

    /// <summary>Error-status values of a response (1..5 as named, others by number) and Timeout.</summary>
    public enum SnmpError
    {
        Timeout = -1,
        TooBig = 1,
        NoSuchName = 2,
        BadValue = 3,
        ReadOnly = 4,
        GenErr = 5
    }

    public class SnmpException : Exception
    {
        public SnmpException(SnmpError error, int index, string message)
            : base(message + " (" + error + ", index " + index + ")")
        {
            Error = error;
        }

        /// <summary>The error-status of the response, or Timeout.</summary>
        public SnmpError Error { get; }
    }

    public class Oid
    {
        private readonly string text;

        public Oid(string oid)
        {
            try { Ber.ParseOid(oid); }
            catch (FormatException e) { throw new ArgumentException(e.Message, "oid"); }
            text = oid.Trim().TrimStart('.');
        }

        public override string ToString() { return text; }
    }

    /// <summary>A value of a variable binding. ToString gives its display form.</summary>
    public class SnmpSyntax
    {
        internal readonly AsnValue Raw;

        internal SnmpSyntax(AsnValue raw) { Raw = raw; }

        public SmiSyntax SmiSyntax { get { return (SmiSyntax)Raw.Tag; } }

        public override string ToString() { return Raw.ToString(); }

        internal static SnmpSyntax From(AsnValue raw)
        {
            return raw.IsException ? new SnmpExceptionStatus(raw) : new SnmpSyntax(raw);
        }
    }

    /// <summary>noSuchObject, noSuchInstance or endOfMibView. ToString gives the type's full name,
    /// which is what the agent's SNMP probe tests for.</summary>
    public class SnmpExceptionStatus : SnmpSyntax
    {
        internal SnmpExceptionStatus(AsnValue raw) : base(raw) { }

        public override string ToString() { return GetType().FullName; }
    }

    public class Vb
    {
        private static readonly AsnValue NullValue = new AsnValue(Ber.Null, new byte[0]);

        public Vb(Oid oid) : this(oid, NullValue) { }

        internal Vb(Oid oid, AsnValue value)
        {
            if (oid == null) throw new ArgumentNullException("oid");
            Oid = oid;
            Value = SnmpSyntax.From(value);
        }

        public Oid Oid { get; }
        public SnmpSyntax Value { get; }
    }

    public class Pdu
    {
        internal readonly PduType Type;

        public Pdu(PduType type, Oid oid)
        {
            Type = type;
            Vbs = new[] { new Vb(oid) };
        }

        internal Pdu(PduType type, Vb[] vbs)
        {
            Type = type;
            Vbs = vbs;
        }

        public Vb[] Vbs { get; }
    }

    public class UdpAddress
    {
        public UdpAddress(string host, int port)
        {
            if (string.IsNullOrEmpty(host)) throw new ArgumentException("no host", "host");
            Host = host;
            Port = Limits.Port(port);
        }

        internal string Host { get; }
        internal int Port { get; }

        public override string ToString() { return Host + "/" + Port; }
    }

    public class CTarget
    {
        /// <param name="retries">attempts made after the first one times out</param>
        /// <param name="timeout">milliseconds to wait for each attempt (0 or less: 3000)</param>
        public CTarget(UdpAddress address, SnmpVersion version, string readCommunity, string writeCommunity, int retries, int timeout)
        {
            if (address == null) throw new ArgumentNullException("address");
            Address = address;
            Version = version;
            ReadCommunity = readCommunity ?? "";   // only GET/GETNEXT are sent: the write community is not needed
            Retries = Limits.Retries(retries);
            Timeout = Limits.TimeoutMs(timeout);
        }

        internal UdpAddress Address { get; }
        internal SnmpVersion Version { get; }
        internal string ReadCommunity { get; }
        internal int Retries { get; }
        internal int Timeout { get; }
    }

    public class Snmp : IDisposable
    {
        private bool disposed;

        /// <param name="unused">the callers pass false; this stand-in has no use for it</param>
        public Snmp(bool unused) { }

        /// <summary>Sends the PDU's GET or GETNEXT and returns the response PDU.</summary>
        public Pdu Invoke(Pdu pdu, CTarget target)
        {
            if (pdu == null) throw new ArgumentNullException("pdu");
            if (target == null) throw new ArgumentNullException("target");
            if (disposed) throw new ObjectDisposedException("Snmp");
            var oids = new string[pdu.Vbs.Length];
            for (int i = 0; i < oids.Length; i++) oids[i] = pdu.Vbs[i].Oid.ToString();
            int version = target.Version == SnmpVersion.Ver1 ? WireVersion.V1 : WireVersion.V2c;
            byte tag = pdu.Type == PduType.GetNext ? PduTag.GetNext : PduTag.Get;

            SnmpReply reply;
            try
            {
                reply = UdpExchange.Run(target.Address.Host, target.Address.Port, version, target.ReadCommunity, tag,
                                        oids, target.Timeout, target.Retries, 0, UdpExchange.NextRequestId());
            }
            catch (System.Net.Sockets.SocketException e)
            {
                throw new SnmpException(SnmpError.GenErr, 0, "Socket error: " + e.Message);
            }
            if (reply == null)
                throw new SnmpException(SnmpError.Timeout, 0, "Timeout: no response from " + target.Address);
            if (reply.ErrorStatus != 0)
                throw new SnmpException((SnmpError)reply.ErrorStatus, reply.ErrorIndex,
                                        "Agent " + target.Address + " reported error-status " + reply.ErrorStatus);
            var vbs = new Vb[reply.VarBinds.Count];
            for (int i = 0; i < vbs.Length; i++)
                vbs[i] = new Vb(new Oid(reply.VarBinds[i].Oid), reply.VarBinds[i].Value);
            return new Pdu(pdu.Type, vbs);
        }

        public void Dispose() { disposed = true; }
    }
}
