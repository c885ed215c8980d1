/*
 * Dictionary whose hiding string indexer reads a missing key or null value as an empty string,
 * casts other values to string, and ignores assignments.
 */
using System.Collections.Generic;

namespace dradaria.agent.probe
{
    // result type for probes
    public class NAProbeResults<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public new string this[TKey index]
        {
            get
            {
                TValue found;
                object value = base.TryGetValue(index, out found) ? (object)found : null;
                if (null == value)
                {
                    return string.Empty;
                }
                else
                {
                    // A non-string TValue throws InvalidCastException here.
                    return (string)value;
                }
            }

            set
            {
            }
        }
    }
}
