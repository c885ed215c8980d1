using System;
using System.Collections.Generic;
using System.Net.Sockets;

using dradaria.agent.framework;

namespace dradaria.agent.probe
{
    /// <summary>
    /// Backup products on a device: the Asigra DS-Client (XA) on its port with its account. The DS-Client's own
    /// management API is not part of this probe: DoXADisco reaches the DS-Client and stops there with an error.
    /// Backup Exec (EXEC) is discovered from its database (BackupExecDiscovery).
    /// </summary>
    public class NABackupProbe
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NABackupProbe)));

        public enum BACKUP_TYPES { XA, EXEC }

        public NABackupProbe(int port, string username, string password)
        {
            Port = port;
            Username = username;
            Password = password;
        }

        public int Port { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }

        /// <summary>Adds the DS-Client's backup sets to results under XA; throws when they cannot be read.</summary>
        public void DoXADisco(string ip, Dictionary<BACKUP_TYPES, List<Dictionary<string, string>>> results)
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(ip, Port);
            }
            if (Logger.IsInfoEnabled) Logger.InfoFormat("{0}: a DS-Client listens on port {1}", ip, Port);
            throw new NotSupportedException("The Asigra DS-Client management API is not available to this probe");
        }
    }
}
