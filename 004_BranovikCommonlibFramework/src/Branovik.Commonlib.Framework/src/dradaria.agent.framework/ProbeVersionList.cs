using System;
using System.Collections.Generic;

namespace dradaria.agent.framework
{
    /// <summary>A probe the server lists: its address, version and priority (1 first).</summary>
    public class ProbeVersion
    {
        public string Uri { get; set; }
        public string Version { get; set; }
        public int Priority { get; set; }
    }

    /// <summary>The probe list of the appliance configuration, collected before it replaces ApplianceConfig.ProbeVersions.</summary>
    public class ProbeVersionList : List<ProbeVersion>
    {
        public void Add(string uri, Version version, int priority)
        {
            Add(new ProbeVersion { Uri = uri, Version = version.ToString(), Priority = priority });
        }

        /// <summary>Puts the list, by priority then newest version, into ApplianceConfig (the caller saves it).</summary>
        public void UpdateConfig()
        {
            List<ProbeVersion> sorted = new List<ProbeVersion>(this);
            sorted.Sort((a, b) => a.Priority != b.Priority ? a.Priority.CompareTo(b.Priority)
                                                           : new Version(b.Version).CompareTo(new Version(a.Version)));
            ApplianceConfig.Instance.ProbeVersions = sorted.ToArray();
        }
    }
}
