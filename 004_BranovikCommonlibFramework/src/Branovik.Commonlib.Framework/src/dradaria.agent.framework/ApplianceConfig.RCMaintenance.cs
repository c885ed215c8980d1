using System;
using System.Xml.Serialization;

namespace dradaria.agent.framework
{
    public partial class ApplianceConfig
    {
        private long genericFilesTimestamp;

        /// <summary>Raised when the server's GenericFiles timestamp (the SIS catalog's version) changes.</summary>
        public event Action GenericFilesTimestampChanged;

        /// <summary>Base URL of the SIS (software information server) that serves GenericFiles.xml and the files it lists.</summary>
        public string SISServerURL { get; set; } = "";
        /// <summary>The remote-control maintenance installs .NET 4 when it is missing.</summary>
        public bool InstallDotNet4 { get; set; }
        /// <summary>The maintenance schedule lets the agent restart Windows after an installation that needs it.</summary>
        public bool RebootAfterMaintenanceAllowed { get; set; }
    }
}
