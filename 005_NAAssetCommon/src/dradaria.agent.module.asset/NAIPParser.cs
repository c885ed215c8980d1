using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace dradaria.agent.module.asset
{
    /// <summary>
    /// Turns the IP range of an asset discovery job into the IPv4 addresses to scan. The range holds one or more
    /// items separated by commas or semicolons: "a.b.c.d-e.f.g.h" (every address from the first to the last),
    /// "a.b.c.d/nn" (the hosts of that subnet) or a single address, which stands for the hosts of its subnet when
    /// the job gives a netmask and for itself alone when it does not. The hosts of a subnet leave out its network
    /// and broadcast addresses (masks /31 and /32 keep all). Each address comes once, in the order given.
    /// </summary>
    public class NAIPParser
    {
        public bool Parse(string iprange, string netmask, out ArrayList ips)
        {
            ips = new ArrayList();
            HashSet<uint> seen = new HashSet<uint>();
            if (string.IsNullOrEmpty(iprange))
            {
                return false;
            }
            foreach (string raw in iprange.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string item = raw.Trim();
                uint first, last;
                int dash = item.IndexOf('-');
                int slash = item.IndexOf('/');
                if (dash > 0)
                {
                    if (!TryParse(item.Substring(0, dash), out first) || !TryParse(item.Substring(dash + 1), out last) || last < first)
                    {
                        return false;
                    }
                }
                else if (slash > 0)
                {
                    int prefix;
                    if (!TryParse(item.Substring(0, slash), out first) || !int.TryParse(item.Substring(slash + 1), out prefix) || prefix < 0 || prefix > 32)
                    {
                        return false;
                    }
                    Hosts(first, prefix == 0 ? 0 : uint.MaxValue << (32 - prefix), out first, out last);
                }
                else
                {
                    if (!TryParse(item, out first))
                    {
                        return false;
                    }
                    last = first;
                    if (!string.IsNullOrEmpty(netmask) && netmask.Trim().Length > 0)
                    {
                        uint mask;
                        if (!TryParse(netmask, out mask) || !IsMask(mask))
                        {
                            return false;
                        }
                        Hosts(first, mask, out first, out last);
                    }
                }
                for (ulong address = first; address <= last; address++)
                {
                    if (seen.Add((uint)address))
                    {
                        ips.Add(ToAddress((uint)address));
                    }
                }
            }
            return ips.Count > 0;
        }

        private static void Hosts(uint address, uint mask, out uint first, out uint last)
        {
            first = address & mask;
            last = first | ~mask;
            if (last - first > 1)
            {
                first++;
                last--;
            }
        }

        private static bool IsMask(uint mask)
        {
            uint inverted = ~mask;
            return (inverted & (inverted + 1)) == 0;
        }

        private static bool TryParse(string text, out uint value)
        {
            value = 0;
            IPAddress ip;
            string[] parts = text.Trim().Split('.');
            if (parts.Length != 4 || !IPAddress.TryParse(text.Trim(), out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            byte[] b = ip.GetAddressBytes();
            value = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
            return true;
        }

        private static IPAddress ToAddress(uint value)
        {
            return new IPAddress(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }
    }
}
