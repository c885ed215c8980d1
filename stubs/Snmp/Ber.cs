// Stand-in for the SNMP library the agent uses, written for this project (not the vendor's code).
// BER encoding and decoding of the few ASN.1 types SNMP v1/v2c needs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SolarWinds.SNMP.ASNTypes
{
    internal static class Ber
    {
        public const byte Integer = 0x02, OctetString = 0x04, Null = 0x05, ObjectId = 0x06, Sequence = 0x30;
        public const byte IpAddress = 0x40, Counter32 = 0x41, Gauge32 = 0x42, TimeTicks = 0x43, Opaque = 0x44, Counter64 = 0x46;
        public const byte NoSuchObject = 0x80, NoSuchInstance = 0x81, EndOfMibView = 0x82;

        /// <summary>One TLV: tag, definite length, then the parts concatenated.</summary>
        public static byte[] Tlv(byte tag, params byte[][] parts)
        {
            int len = 0;
            foreach (byte[] p in parts) len += p.Length;
            var ms = new MemoryStream(len + 6);
            ms.WriteByte(tag);
            if (len < 0x80)
                ms.WriteByte((byte)len);
            else
            {
                int n = len > 0xFFFFFF ? 4 : len > 0xFFFF ? 3 : len > 0xFF ? 2 : 1;
                ms.WriteByte((byte)(0x80 | n));
                for (int i = n - 1; i >= 0; i--) ms.WriteByte((byte)(len >> (8 * i)));
            }
            foreach (byte[] p in parts) ms.Write(p, 0, p.Length);
            return ms.ToArray();
        }

        /// <summary>Content octets of an INTEGER: shortest two's complement form.</summary>
        public static byte[] IntegerContent(long value)
        {
            var bytes = new List<byte>();
            for (int i = 7; i >= 0; i--) bytes.Add((byte)(value >> (8 * i)));
            while (bytes.Count > 1 &&
                   ((bytes[0] == 0x00 && (bytes[1] & 0x80) == 0) || (bytes[0] == 0xFF && (bytes[1] & 0x80) != 0)))
                bytes.RemoveAt(0);
            return bytes.ToArray();
        }

        public static long ToSigned(byte[] c)
        {
            if (c.Length == 0 || c.Length > 8) throw new FormatException("bad INTEGER length " + c.Length);
            long v = (c[0] & 0x80) != 0 ? -1L : 0L;
            foreach (byte b in c) v = (v << 8) | b;
            return v;
        }

        public static ulong ToUnsigned(byte[] c)
        {
            int i = 0;
            while (i < c.Length - 1 && c[i] == 0) i++;
            if (c.Length == 0 || c.Length - i > 8) throw new FormatException("bad unsigned length " + c.Length);
            ulong v = 0;
            for (; i < c.Length; i++) v = (v << 8) | c[i];
            return v;
        }

        /// <summary>Parses "1.3.6.1..." (a leading dot is allowed) into its arcs.</summary>
        public static uint[] ParseOid(string dotted)
        {
            if (dotted == null) throw new ArgumentNullException("dotted");
            string s = dotted.Trim();
            if (s.StartsWith(".")) s = s.Substring(1);
            string[] parts = s.Split('.');
            if (parts.Length < 2) throw new FormatException("OID needs at least two arcs: '" + dotted + "'");
            var arcs = new uint[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!uint.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out arcs[i]))
                    throw new FormatException("bad OID '" + dotted + "'");
            if (arcs[0] > 2 || (arcs[0] < 2 && arcs[1] > 39)) throw new FormatException("bad OID '" + dotted + "'");
            return arcs;
        }

        public static byte[] OidContent(string dotted)
        {
            uint[] arcs = ParseOid(dotted);
            var ms = new MemoryStream();
            WriteSubId(ms, (ulong)arcs[0] * 40 + arcs[1]);
            for (int i = 2; i < arcs.Length; i++) WriteSubId(ms, arcs[i]);
            return ms.ToArray();
        }

        private static void WriteSubId(MemoryStream ms, ulong v)
        {
            int groups = 1;
            while (groups < 10 && (v >> (7 * groups)) != 0) groups++;
            for (int g = groups - 1; g >= 0; g--)
                ms.WriteByte((byte)(((v >> (7 * g)) & 0x7F) | (g > 0 ? 0x80u : 0u)));
        }

        public static string OidToString(byte[] c)
        {
            if (c.Length == 0) throw new FormatException("empty OID");
            var sb = new StringBuilder();
            ulong v = 0;
            bool first = true;
            for (int i = 0; i < c.Length; i++)
            {
                v = (v << 7) | (uint)(c[i] & 0x7F);
                if ((c[i] & 0x80) != 0)
                {
                    if (i == c.Length - 1) throw new FormatException("truncated OID");
                    continue;
                }
                if (first)
                {
                    ulong a = v < 40 ? 0UL : v < 80 ? 1UL : 2UL;
                    sb.Append(a).Append('.').Append(v - a * 40);
                    first = false;
                }
                else
                    sb.Append('.').Append(v);
                v = 0;
            }
            return sb.ToString();
        }
    }

    /// <summary>A decoded value: its tag, its content octets, and a display form.</summary>
    internal sealed class AsnValue
    {
        public readonly byte Tag;
        public readonly byte[] Content;

        public AsnValue(byte tag, byte[] content)
        {
            Tag = tag;
            Content = content;
        }

        public bool IsException
        {
            get { return Tag == Ber.NoSuchObject || Tag == Ber.NoSuchInstance || Tag == Ber.EndOfMibView; }
        }

        public override string ToString()
        {
            switch (Tag)
            {
                case Ber.Integer: return Ber.ToSigned(Content).ToString(CultureInfo.InvariantCulture);
                case Ber.Counter32:
                case Ber.Gauge32:
                case Ber.TimeTicks:
                case Ber.Counter64: return Ber.ToUnsigned(Content).ToString(CultureInfo.InvariantCulture);
                case Ber.ObjectId: return Ber.OidToString(Content);
                case Ber.Null: return "";
                case Ber.NoSuchObject: return "noSuchObject";
                case Ber.NoSuchInstance: return "noSuchInstance";
                case Ber.EndOfMibView: return "endOfMibView";
                case Ber.IpAddress:
                    if (Content.Length == 4) return Content[0] + "." + Content[1] + "." + Content[2] + "." + Content[3];
                    return Hex(Content);
                default: return Text(Content);
            }
        }

        /// <summary>Octets as text when they are printable UTF-8, else as "0A 1B 2C" hex.</summary>
        private static string Text(byte[] c)
        {
            foreach (byte b in c)
                if ((b < 0x20 && b != '\t' && b != '\r' && b != '\n') || b == 0x7F) return Hex(c);
            try { return new UTF8Encoding(false, true).GetString(c); }
            catch (ArgumentException) { return Hex(c); }
        }

        private static string Hex(byte[] c)
        {
            var sb = new StringBuilder(c.Length * 3);
            foreach (byte b in c)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }

    /// <summary>Reads TLVs from a slice of a buffer (definite lengths only, as SNMP uses).</summary>
    internal sealed class BerReader
    {
        private readonly byte[] buf;
        private readonly int end;
        private int pos;

        public BerReader(byte[] buf, int start, int end)
        {
            this.buf = buf;
            pos = start;
            this.end = end;
        }

        public bool AtEnd { get { return pos >= end; } }

        private void Header(out byte tag, out int len)
        {
            if (end - pos < 2) throw new FormatException("truncated BER");
            tag = buf[pos++];
            int first = buf[pos++];
            if (first < 0x80)
                len = first;
            else
            {
                int n = first & 0x7F;
                if (n == 0 || n > 4 || end - pos < n) throw new FormatException("bad BER length");
                long l = 0;
                for (int i = 0; i < n; i++) l = (l << 8) | buf[pos++];
                if (l > int.MaxValue) throw new FormatException("bad BER length");
                len = (int)l;
            }
            if (len > end - pos) throw new FormatException("BER length past end");
        }

        public AsnValue Read()
        {
            byte tag;
            int len;
            Header(out tag, out len);
            var content = new byte[len];
            Buffer.BlockCopy(buf, pos, content, 0, len);
            pos += len;
            return new AsnValue(tag, content);
        }

        public AsnValue Read(byte expectedTag)
        {
            AsnValue v = Read();
            if (v.Tag != expectedTag) throw new FormatException("expected tag 0x" + expectedTag.ToString("X2") + ", got 0x" + v.Tag.ToString("X2"));
            return v;
        }

        /// <summary>Steps into a constructed TLV with the given tag and returns a reader over its contents.</summary>
        public BerReader Enter(byte expectedTag)
        {
            byte tag;
            int len;
            Header(out tag, out len);
            if (tag != expectedTag) throw new FormatException("expected tag 0x" + expectedTag.ToString("X2") + ", got 0x" + tag.ToString("X2"));
            var inner = new BerReader(buf, pos, pos + len);
            pos += len;
            return inner;
        }
    }
}
