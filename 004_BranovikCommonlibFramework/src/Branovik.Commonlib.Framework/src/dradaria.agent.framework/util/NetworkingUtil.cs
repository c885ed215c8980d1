using System;
using System.Net.Sockets;

namespace dradaria.agent.framework.util
{
    public static class NetworkingUtil
    {
        /// <summary>True when a TCP connection to host:port opens within 5 seconds; otherwise false with the reason.</summary>
        public static bool checkIfApplicationIsAccesible(string host, int port, out string error)
        {
            error = null;
            try
            {
                using (var client = new TcpClient())
                {
                    IAsyncResult connect = client.BeginConnect(host, port, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(5000))
                    {
                        error = string.Format("The application on {0}:{1} did not answer.", host, port);
                        return false;
                    }
                    client.EndConnect(connect);
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = string.Format("The application on {0}:{1} is not accessible: {2}", host, port, ex.Message);
                return false;
            }
        }
    }
}
