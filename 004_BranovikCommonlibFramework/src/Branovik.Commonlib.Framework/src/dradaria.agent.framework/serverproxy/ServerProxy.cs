using System;
using System.Collections.Generic;
using System.Net;
using dradaria.agent.framework.rpc;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// The agent's client of the central server. Calls go to the main server (ServerConfig.ServerIP) and, when it
    /// cannot be reached, to the backup servers (ServerConfig.BackupServerIP, comma separated); the last server
    /// that answered is tried first. The request methods log a failure and return null (or a result marked as
    /// an error); the methods that only send something throw.
    /// </summary>
    public partial class ServerProxy
    {
        public const string Namespace = ServerServiceClient.Namespace;

        private static readonly AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ServerProxy)));

        private static readonly ServerProxy instance = new ServerProxy();

        public static ServerProxy Instance { get { return instance; } }

        private readonly TaskDataDumper taskDataDumper = new TaskDataDumper();
        private string currentServer;

        private ServerProxy()
        {
        }

        /// <summary>Traces the data submitted for chosen tasks (ApplianceConfig.TraceComponent).</summary>
        public TaskDataDumper TaskDataDumper { get { return taskDataDumper; } }

        /// <summary>The proxy configured for reaching the server (ServerConfig.Proxy "host:port", with the
        /// CredentialsConfig proxy user as "domain\user" or "user"), or null to connect directly.</summary>
        public static IWebProxy GetWebProxy()
        {
            string proxyString = ServerConfig.Instance.Proxy;
            if (string.IsNullOrEmpty(proxyString))
            {
                return null;
            }

            WebProxy proxy = new WebProxy(proxyString.Trim());
            string userName = CredentialsConfig.Instance.ProxyUserName;
            if (!string.IsNullOrEmpty(userName))
            {
                string[] parts = userName.Split('\\');
                proxy.Credentials = parts.Length == 2
                    ? new NetworkCredential(parts[1], CredentialsConfig.Instance.ProxyPassword, parts[0])
                    : new NetworkCredential(userName, CredentialsConfig.Instance.ProxyPassword);
            }
            return proxy;
        }

        /// <summary>The full URL of a path on the server last reached (e.g. a module download path).</summary>
        public string GetServerUrl(string path)
        {
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            return GetBaseUrl(currentServer ?? ServerConfig.Instance.ServerIP) + (path.StartsWith("/") ? path : "/" + path);
        }

        private static string GetBaseUrl(string server)
        {
            return string.Format("{0}://{1}:{2}", ServerConfig.Instance.Protocol, server, ServerConfig.Instance.Port);
        }

        private List<string> GetServers()
        {
            List<string> servers = new List<string>();
            if (!string.IsNullOrEmpty(currentServer))
            {
                servers.Add(currentServer);
            }
            List<string> configured = new List<string> { ServerConfig.Instance.ServerIP };
            configured.AddRange((ServerConfig.Instance.BackupServerIP ?? "").Split(','));
            foreach (string server in configured)
            {
                string name = (server ?? "").Trim();
                if (name.Length > 0 && !servers.Contains(name))
                {
                    servers.Add(name);
                }
            }
            return servers;
        }

        /// <summary>Runs one SOAP call, moving on to the next server while a server cannot be reached.</summary>
        private T Call<T>(string method, Func<ServerServiceClient, int, T> call)
        {
            int applianceID = ApplianceConfig.Instance.ApplianceID;
            WebException lastFailure = null;
            foreach (string server in GetServers())
            {
                using (ServerServiceClient client = new ServerServiceClient())
                {
                    client.Url = GetBaseUrl(server) + ServerConfig.Instance.ServicePath;
                    IWebProxy proxy = GetWebProxy();
                    if (proxy != null)
                    {
                        client.Proxy = proxy;
                    }
                    try
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("{0} -> {1}", method, client.Url);
                        }
                        T result = call(client, applianceID);
                        currentServer = server;
                        if (StatusMachine.Instance.Status == AgentStatus.ConnectionFailure)
                        {
                            StatusMachine.Instance.Status = AgentStatus.Normal;
                        }
                        return result;
                    }
                    catch (WebException e) when (e.Status != WebExceptionStatus.ProtocolError)
                    {
                        if (logger.IsWarnEnabled)
                        {
                            logger.WarnFormat("{0}: server {1} not reachable: {2}", method, client.Url, e.Message);
                        }
                        lastFailure = e;
                    }
                }
            }

            if (StatusMachine.Instance.Status == AgentStatus.Normal)
            {
                StatusMachine.Instance.Status = AgentStatus.ConnectionFailure;
            }
            throw lastFailure ?? new WebException("No central server configured.");
        }

        /// <summary>Calls a request method; on failure logs it and returns null.</summary>
        private T Request<T>(string method, Func<ServerServiceClient, int, T> call) where T : class
        {
            try
            {
                return Call(method, call);
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0} failed: {1}", method, e.Message);
                }
                return null;
            }
        }

        public T_CheckConfig[] CheckConfig()
        {
            return Request("CheckConfig", (c, id) => c.CheckConfig(id));
        }

        public T_Config[] GetConfig(string[] configTypes)
        {
            return Request("GetConfig", (c, id) => c.GetConfig(id, configTypes));
        }

        public T_MMS_Module[] ListModules()
        {
            return Request("ListModules", (c, id) => c.ListModules(id));
        }

        public TaskListResult getTaskList(bool changedOnly)
        {
            TaskListResult result = new TaskListResult();
            try
            {
                result.cfgArray = Call("GetTaskList", (c, id) => c.GetTaskList(id, changedOnly));
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("GetTaskList failed: {0}", e.Message);
                }
                result.Error = e;
            }
            return result;
        }

        public T_MMS_AssetJob[] getAssetDiscoJobTaskList(bool changedOnly, int uniqueApplianceID)
        {
            return Request("GetAssetDiscoJobTaskList", (c, id) => c.GetAssetDiscoJobTaskList(id, changedOnly, uniqueApplianceID));
        }

        public int[] getAssetDiscoDeletedJobTaskList(int uniqueApplianceID)
        {
            return Request("GetAssetDiscoDeletedJobTaskList", (c, id) => c.GetAssetDiscoDeletedJobTaskList(id, uniqueApplianceID));
        }

        public T_Action[] getRemediationTaskList()
        {
            return Request("GetRemediationTaskList", (c, id) => c.GetRemediationTaskList(id));
        }

        public void getTaskStateStatusPriority(ref T_TasksStateStatusPriority[] statePriorities)
        {
            statePriorities = Request("GetTaskStateStatusPriority", (c, id) => c.GetTaskStateStatusPriority(id));
        }

        public void SendApplianceRestartedMessage()
        {
            Call("SendApplianceRestartedMessage", (c, id) => { c.SendApplianceRestartedMessage(id); return true; });
        }

        /// <summary>Tells the server an address found to be a VMware host, to be left out of the device scans.</summary>
        public void AddExclusion(string ipAddress)
        {
            Call("AddExclusion", (c, id) => { c.AddExclusion(id, ipAddress); return true; });
        }

        /// <param name="allTasks">true for every task (at start-up), false for the changes since the last call</param>
        public RemoteExecutionTaskListResult getRemoteExecutionTaskList(bool allTasks, bool isXmpp)
        {
            RemoteExecutionTaskListResult result = new RemoteExecutionTaskListResult();
            try
            {
                result.jobs = Call("GetRemoteExecutionTaskList", (c, id) => c.GetRemoteExecutionTaskList(id, allTasks, isXmpp));
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("GetRemoteExecutionTaskList failed: {0}", e.Message);
                }
                result.Error = e;
            }
            return result;
        }

        /// <param name="allTasks">true for every task (at start-up), false for the changes since the last call</param>
        public ManagementTaskListResult GetManagementTasks(bool allTasks)
        {
            ManagementTaskListResult result = new ManagementTaskListResult();
            try
            {
                result.jobs = Call("GetManagementTasks", (c, id) => c.GetManagementTasks(id, allTasks));
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("GetManagementTasks failed: {0}", e.Message);
                }
                result.Error = e;
            }
            return result;
        }

        public void ComponentStatusUpdate(T_Config[] componentStatus)
        {
            Call("ComponentStatusUpdate", (c, id) => { c.ComponentStatusUpdate(id, componentStatus); return true; });
        }

        /// <summary>Sends scan results; throws when they could not be delivered.</summary>
        /// <returns>the ids of the tasks the server no longer knows</returns>
        public int[] SubmitScanData(T_DataWithState[] data)
        {
            foreach (T_DataWithState item in data)
            {
                string taskID = item.TaskID.ToString();
                if (taskDataDumper.IsTraced(taskID))
                {
                    taskDataDumper.Dump(taskID, item);
                }
            }
            return Call("SubmitScanData", (c, id) => c.SubmitScanData(id, data)) ?? new int[0];
        }

        /// <summary>Sends remote execution results; throws when they could not be delivered.</summary>
        /// <returns>the ids of the tasks the server no longer knows</returns>
        public int[] SubmitRemoteExecutionTaskResults(T_RemoteExecutionTaskResult[] results)
        {
            foreach (T_RemoteExecutionTaskResult item in results)
            {
                string taskID = item.RemoteExecutionTaskID.ToString();
                if (taskDataDumper.IsTraced(taskID))
                {
                    taskDataDumper.Dump(taskID, item);
                }
            }
            return Call("SubmitRemoteExecutionTaskResults", (c, id) => c.SubmitRemoteExecutionTaskResults(id, results)) ?? new int[0];
        }
    }
}
