using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;

using dradaria.agent.framework;

namespace dradaria.agent.probe
{
    /// <summary>TCP port probe: a port counts as open when a connection to it is accepted within the timeout.</summary>
    public class NAPortProbe
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NAPortProbe)));

        private const int ConnectTimeoutMs = 2000;

        /// <summary>Whether ipaddr accepts a TCP connection on port.</summary>
        public bool TCPScan(IPAddress ipaddr, int port)
        {
            using (Socket socket = new Socket(ipaddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
            {
                try
                {
                    IAsyncResult connect = socket.BeginConnect(ipaddr, port, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
                    {
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("TCPScan {0}:{1} timed out", ipaddr, port);
                        return false;
                    }
                    socket.EndConnect(connect);
                    return true;
                }
                catch (SocketException e)
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("TCPScan {0}:{1} closed ({2})", ipaddr, port, e.SocketErrorCode);
                    return false;
                }
            }
        }

        /// <summary>Tries each port of ports (ints); openPorts gets those that accepted a connection.</summary>
        public void TCPScan(IPAddress ipaddr, ArrayList ports, ref ArrayList openPorts)
        {
            openPorts = new ArrayList();
            foreach (int port in ports)
            {
                if (TCPScan(ipaddr, port))
                {
                    openPorts.Add(port);
                }
            }
        }
    }
}
