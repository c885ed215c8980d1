using System;
using System.IO;
using System.Xml.Serialization;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.framework
{
    /// <summary>A configuration singleton kept as an XML file named after its class in the agent's config folder.</summary>
    public abstract class ConfigFile<T> where T : ConfigFile<T>, new()
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(ConfigFile<T>)));
        private static T instance;
        private static readonly object sync = new object();

        public static T Instance
        {
            get
            {
                lock (sync)
                {
                    if (instance == null) instance = Load();
                    return instance;
                }
            }
        }

        public static string FilePath
        {
            get { return Path.Combine(Utility.GetConfigFolder(), typeof(T).Name + ".xml"); }
        }

        /// <summary>Reads the file again, dropping what is held in memory.</summary>
        public static void Reload()
        {
            lock (sync) { instance = Load(); }
        }

        private static T Load()
        {
            string path = FilePath;
            if (File.Exists(path))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(path))
                    {
                        return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled) logger.Error("Failed to read " + path + ", using defaults", e);
                }
            }
            return new T();
        }

        public void Save()
        {
            lock (sync)
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                using (FileStream stream = File.Create(temp))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, this);
                }
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
        }
    }

    public partial class ApplianceConfig : ConfigFile<ApplianceConfig>
    {
        public enum AgentDeployType
        {
            WINAGENT,
            MSP,
            ManageMonitorSupport,
            Native,
            RA,
            EMBEDDED_ACCESS_ME,
            INTERNAL_PROBE
        }

        public int ApplianceID { get; set; } = -1;
        public AgentDeployType DeployType { get; set; } = AgentDeployType.Native;
        public bool IsManaged { get; set; } = true;
        public bool IsXMPPAllowed { get; set; }
        public int MaxThreads { get; set; } = 10;
        /// <summary>Seconds between two ticks of the work scheduler.</summary>
        public int WorkScheduler { get; set; } = 10;
        public int RemoteTaskHandlerStartDelayMinutes { get; set; }
        public string TraceComponent { get; set; } = "";
        public long GenericFilesTimestamp { get { return genericFilesTimestamp; } set { if (genericFilesTimestamp == value) return; genericFilesTimestamp = value; GenericFilesTimestampChanged?.Invoke(); } }
        public string CollectorType { get; set; } = "off";
        public int CollectorInterval { get; set; } = 30;
        public int CollectorMaxItems { get; set; } = 10;
        public bool VMwareThreadPool_Enabled { get; set; }
        public int VMwareThreadPool_MaxThreadsPerPool { get; set; } = 100;
        public int VMwareThreadPool_ReportStatsIntervalInSecs { get; set; } = 300;
        public ProbeRepositoryEndpointList ProbeRepositoryEndpoints { get; set; }
        /// <summary>Port of the local .NET Remoting channel that the monitor client uses.</summary>
        public int RemotingPort { get; set; } = 10010;
    }

    public partial class ServerConfig : ConfigFile<ServerConfig>
    {
    }

    public partial class CredentialsConfig : ConfigFile<CredentialsConfig>
    {
        public string AgentUserName { get; set; } = "";
        public string AgentPassword { get; set; } = "";
        public string RegistrationToken { get; set; } = "";
    }

    public partial class DiscoveryConfig : ConfigFile<DiscoveryConfig>
    {
        public int AssetDiscoApplianceID { get; set; }
        public bool DumpResultToFile { get; set; }
        public bool PatchSyncFlag { get; set; } = true;

        /// <summary>Clears the patch status sync flag once the patch status tasks have been taken in.</summary>
        public void TurnoffPatchSynFlags()
        {
            PatchSyncFlag = false;
            Save();
        }
    }

    /// <summary>One probe repository that the server lists in the appliance config.</summary>
    public class ProbeRepositoryEndpoint
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string AuthenticationKey { get; set; }

        public override bool Equals(object obj)
        {
            ProbeRepositoryEndpoint other = obj as ProbeRepositoryEndpoint;
            return other != null && other.Host == Host && other.Port == Port && other.AuthenticationKey == AuthenticationKey;
        }

        public override int GetHashCode() { return (Host ?? "").GetHashCode() ^ Port; }
    }

    public class ProbeRepositoryEndpointList : System.Collections.Generic.List<ProbeRepositoryEndpoint>
    {
        /// <summary>Replaces the list; true when it differs from what was held.</summary>
        public bool SetRange(System.Collections.Generic.List<ProbeRepositoryEndpoint> endpoints)
        {
            bool changed = endpoints.Count != Count;
            for (int i = 0; !changed && i < Count; i++) changed = !this[i].Equals(endpoints[i]);
            Clear();
            AddRange(endpoints);
            return changed;
        }
    }
}
