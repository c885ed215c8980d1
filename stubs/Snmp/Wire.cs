// Stand-in for the SNMP library the agent uses, written for this project (not the vendor's code).
// SNMP v1/v2c messages and their exchange over UDP. Everything here is internal; the public
// faces are SolarWinds.Net.SNMP (Manager.cs) and Org.Snmp.Snmp_pp (SnmpPp.cs).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolarWinds.SNMP.ASNTypes;
using SolarWinds.SNMP.Messages;
using SolarWinds.SNMP.SNMPTypes;
using SolarWinds.SNMP.ValueRange;

namespace SolarWinds.SNMP.SNMPTypes
{
    internal static class PduTag
    {
        public const byte Get = 0xA0, GetNext = 0xA1, Response = 0xA2;
    }

    /// <summary>The version field of a community-based message.</summary>
    internal static class WireVersion
    {
        public const int V1 = 0, V2c = 1;
    }
}

namespace SolarWinds.SNMP.ValueRange
{
    internal static class Limits
    {
        public const int DefaultPort = 161, DefaultTimeoutMs = 3000;

        public static int Port(int port)
        {
            if (port == 0) return DefaultPort;
            if (port < 0 || port > 65535) throw new ArgumentOutOfRangeException("port", port, "UDP port must be 1..65535");
            return port;
        }

        public static int TimeoutMs(int ms) { return ms <= 0 ? DefaultTimeoutMs : ms; }

        public static int Retries(int retries) { return retries < 0 ? 0 : retries; }
    }
}

namespace SolarWinds.SNMP.Messages
{
    internal sealed class VarBind
    {
        public string Oid;
        public AsnValue Value;
    }

    internal sealed class SnmpReply
    {
        public int RequestId, ErrorStatus, ErrorIndex;
        public readonly List<VarBind> VarBinds = new List<VarBind>();
    }

    internal static class SnmpMessage
    {
        private static readonly byte[] NullValue = { Ber.Null, 0x00 };

        public static byte[] Encode(int version, string community, byte pduTag, int requestId, IList<string> oids)
        {
            var vbs = new byte[oids.Count][];
            for (int i = 0; i < oids.Count; i++)
                vbs[i] = Ber.Tlv(Ber.Sequence, Ber.Tlv(Ber.ObjectId, Ber.OidContent(oids[i])), NullValue);
            byte[] pdu = Ber.Tlv(pduTag,
                Ber.Tlv(Ber.Integer, Ber.IntegerContent(requestId)),
                Ber.Tlv(Ber.Integer, Ber.IntegerContent(0)),   // error-status
                Ber.Tlv(Ber.Integer, Ber.IntegerContent(0)),   // error-index
                Ber.Tlv(Ber.Sequence, vbs));
            return Ber.Tlv(Ber.Sequence,
                Ber.Tlv(Ber.Integer, Ber.IntegerContent(version)),
                Ber.Tlv(Ber.OctetString, Encoding.UTF8.GetBytes(community ?? "")),
                pdu);
        }

        /// <summary>Decodes a Response message of the given version; null when it is not one.</summary>
        public static SnmpReply Decode(byte[] data, int count, int version)
        {
            try
            {
                BerReader msg = new BerReader(data, 0, count).Enter(Ber.Sequence);
                if (Ber.ToSigned(msg.Read(Ber.Integer).Content) != version) return null;
                msg.Read(Ber.OctetString);
                BerReader pdu = msg.Enter(PduTag.Response);
                var reply = new SnmpReply
                {
                    RequestId = (int)Ber.ToSigned(pdu.Read(Ber.Integer).Content),
                    ErrorStatus = (int)Ber.ToSigned(pdu.Read(Ber.Integer).Content),
                    ErrorIndex = (int)Ber.ToSigned(pdu.Read(Ber.Integer).Content)
                };
                BerReader list = pdu.Enter(Ber.Sequence);
                while (!list.AtEnd)
                {
                    BerReader vb = list.Enter(Ber.Sequence);
                    string oid = Ber.OidToString(vb.Read(Ber.ObjectId).Content);
                    reply.VarBinds.Add(new VarBind { Oid = oid, Value = vb.Read() });
                }
                return reply;
            }
            catch (FormatException)
            {
                return null;
            }
            catch (OverflowException)
            {
                return null;
            }
        }
    }
}

namespace SolarWinds.SNMPComponent
{
    /// <summary>Sends one request and waits for the matching response, resending on each timeout.</summary>
    internal static class UdpExchange
    {
        private static int lastRequestId = new Random().Next(1, 0x3FFFFFFF);

        public static int NextRequestId()
        {
            return (Interlocked.Increment(ref lastRequestId) & 0x7FFFFFFF) | 1;
        }

        public static IPAddress Resolve(string host)
        {
            if (string.IsNullOrEmpty(host)) throw new ArgumentException("no target address");
            IPAddress ip;
            if (IPAddress.TryParse(host.Trim(), out ip)) return ip;
            foreach (IPAddress a in Dns.GetHostAddresses(host.Trim()))
                if (a.AddressFamily == AddressFamily.InterNetwork) return a;
            throw new ArgumentException("cannot resolve '" + host + "' to an IPv4 address");
        }

        /// <summary>Returns the response, or null when every attempt timed out.</summary>
        public static SnmpReply Run(string host, int port, int version, string community, byte pduTag,
                                    IList<string> oids, int timeoutMs, int retries, int localPort, int requestId)
        {
            IPAddress ip = Resolve(host);
            byte[] request = SnmpMessage.Encode(version, community, pduTag, requestId, oids);
            var target = new IPEndPoint(ip, Limits.Port(port));
            timeoutMs = Limits.TimeoutMs(timeoutMs);
            var buffer = new byte[65536];
            using (var socket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                IPAddress any = ip.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
                socket.Bind(new IPEndPoint(any, localPort));
                for (int attempt = 0; attempt <= Limits.Retries(retries); attempt++)
                {
                    socket.SendTo(request, target);
                    Stopwatch clock = Stopwatch.StartNew();
                    while (true)
                    {
                        long left = timeoutMs - clock.ElapsedMilliseconds;
                        if (left <= 0 || !socket.Poll((int)Math.Min(left * 1000, int.MaxValue), SelectMode.SelectRead)) break;
                        EndPoint from = new IPEndPoint(any, 0);
                        int n;
                        try { n = socket.ReceiveFrom(buffer, ref from); }
                        catch (SocketException) { Thread.Sleep(10); continue; } // e.g. ICMP port unreachable on Windows
                        SnmpReply reply = SnmpMessage.Decode(buffer, n, version);
                        if (reply != null && reply.RequestId == requestId) return reply;
                    }
                }
            }
            return null;
        }
    }
}

namespace SnmpComp
{
    // The agent's files import this namespace (using SnmpComp;) but call nothing from it.
    internal static class NamespaceNote { }
}
