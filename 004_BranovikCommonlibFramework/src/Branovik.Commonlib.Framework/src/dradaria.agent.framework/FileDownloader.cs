using System.IO;
using System.Net;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>Downloads files (module dlls, scripts, tools) from the central server.</summary>
    public static class FileDownloader
    {
        private static readonly AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(FileDownloader)));

        /// <summary>HTTP GET of a path on the server (or a full URL) into localPath, creating its folder.
        /// Throws when the download fails; a partial download never replaces localPath.</summary>
        public static void DownloadFromServer(string downloadPath, string localPath)
        {
            if (downloadPath == null)
            {
                throw new FileNotFoundException("The server gives no download path for " + Path.GetFileName(localPath) + " (not in its module map)", localPath);
            }
            string url = ServerProxy.Instance.GetServerUrl(downloadPath);
            string fullPath = Path.GetFullPath(localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            string tempPath = fullPath + ".download";

            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("Downloading {0} to {1}", url, fullPath);
            }

            using (WebClient client = new WebClient())
            {
                IWebProxy proxy = ServerProxy.GetWebProxy();
                if (proxy != null)
                {
                    client.Proxy = proxy;
                }
                client.DownloadFile(url, tempPath);
            }

            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
            File.Move(tempPath, fullPath);
        }
    }
}
