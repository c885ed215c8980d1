// Stand-in for the central server, written for this project (the real server cannot be had here).
// It answers the SOAP calls of the agent's ServerProxy (document/literal, namespace ServerProxy.Namespace), taking
// every answer from XML files in a data folder that the user edits, serves the files under <data>/files for the
// agent's downloads (FileDownloader), pushes update notices to the agent's XMPP HTTP-binding poll (/http-bind)
// when CheckConfig.xml or RemoteExecutionTasks.xml changes, and writes every call and every result it receives to
// <data>/CentralServer.log and stdout. It listens on 127.0.0.1 only.
//
// Data folder (each list is the framework's T_* array as XmlSerializer writes it, e.g. <ArrayOfT_TaskConfig>):
//   CheckConfig.xml             T_CheckConfig[]   config types and their signatures (ApplianceID: the appliance id)
//   Config/<ConfigType>.xml     T_Config[]        what GetConfig answers for that config type
//   Modules.xml                 T_MMS_Module[]    module map (an empty SHA1Digest is filled with the served file's)
//   ScanTasks.xml               T_TaskConfig[]    monitoring tasks
//   AssetJobs.xml               T_MMS_AssetJob[]  asset discovery jobs
//   ActionTasks.xml             T_Action[]        remediation (action) tasks
//   StatePriorities.xml         T_TasksStateStatusPriority[]
//   RemoteExecutionTasks.xml    T_RemoteExecutionTask[]
//   ManagementTasks.xml         T_ManagementTask[]
//   files/                      downloads, by their path on the server (e.g. files/modules/X.dll for "/modules/X.dll")
// Lists asked for "changes only" get the entries that changed since the agent last fetched them, and the entries
// gone since then marked as the agent's code reads a removal (LastStatus 14; Status "deleted").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.stubs
{
    public class CentralServer
    {
        private const string Ns = ServerProxy.Namespace;
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private const int Disabled = 14;

        private readonly string dataFolder;
        private readonly HttpListener listener = new HttpListener();
        private readonly object sync = new object();
        // list name -> task id -> the entry's XML as last handed to the agent
        private readonly Dictionary<string, Dictionary<int, string>> handedOut = new Dictionary<string, Dictionary<int, string>>();
        // file -> the XMPP update notice sent when it changes ("<messageid>n</messageid>"), and its write time last noticed
        private static readonly Dictionary<string, string> Notices = new Dictionary<string, string> { { "CheckConfig.xml", "1" }, { "RemoteExecutionTasks.xml", "2" } };
        private readonly Dictionary<string, DateTime> noticed = new Dictionary<string, DateTime>();

        public CentralServer(string dataFolder, int port)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int Port { get; private set; }

        public string LogPath { get { return Path.Combine(dataFolder, "CentralServer.log"); } }

        public void Start()
        {
            Directory.CreateDirectory(dataFolder);
            foreach (string file in Notices.Keys)
            {
                noticed[file] = File.GetLastWriteTimeUtc(DataPath(file));
            }
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "CentralServer" }.Start();
            Log("Central server stand-in listening on http://127.0.0.1:{0}/, data folder {1}", Port, dataFolder);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (context.Request.HttpMethod == "GET")
                {
                    ServeFile(context, path);
                }
                else if (path.TrimEnd('/') == "/http-bind")
                {
                    HttpBind(context);
                }
                else
                {
                    Soap(context);
                }
            }
            catch (Exception e)
            {
                Log("ERROR {0}: {1}", context.Request.Url.AbsolutePath, e);
                try
                {
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        #region SOAP

        private void Soap(HttpListenerContext context)
        {
            XmlDocument request = new XmlDocument();
            request.Load(context.Request.InputStream);
            XmlElement call = request.GetElementsByTagName("Body", SoapNs).Cast<XmlElement>().First().ChildNodes.OfType<XmlElement>().First();
            string method = call.LocalName;
            Log("{0}: {1}", method, call.InnerXml);

            object result;
            lock (sync)
            {
                result = Answer(method, call);
            }
            Array list = result as Array;
            Log("{0} answered {1}", method, list != null ? list.Length + " entries" : result == null ? "(nothing)" : result.ToString());

            MemoryStream body = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("soap", "Envelope", SoapNs);
                writer.WriteStartElement("soap", "Body", SoapNs);
                writer.WriteStartElement(method + "Response", Ns);
                if (result != null)
                {
                    Serializer(result.GetType(), method + "Result").Serialize(writer, result);
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            body.WriteTo(context.Response.OutputStream);
            context.Response.Close();
        }

        private object Answer(string method, XmlElement call)
        {
            switch (method)
            {
                case "CheckConfig":
                    return Read<T_CheckConfig>("CheckConfig.xml");
                case "GetConfig":
                    return Arg<string[]>(call, "configTypes").SelectMany(type => Read<T_Config>(Path.Combine("Config", type + ".xml"))).ToArray();
                case "ListModules":
                    return Modules();
                case "GetTaskList":
                    return Changes<T_TaskConfig>("ScanTasks.xml", t => t.TaskID, !Arg<bool>(call, "changedOnly"), t => t.LastStatus = Disabled);
                case "GetAssetDiscoJobTaskList":
                    return Changes<T_MMS_AssetJob>("AssetJobs.xml", j => j.AssetJobID, !Arg<bool>(call, "changedOnly"), null);
                case "GetAssetDiscoDeletedJobTaskList":
                    return Gone<T_MMS_AssetJob>("AssetJobs.xml", j => j.AssetJobID);
                case "GetRemediationTaskList":
                    return Read<T_Action>("ActionTasks.xml");
                case "GetTaskStateStatusPriority":
                    return Read<T_TasksStateStatusPriority>("StatePriorities.xml");
                case "GetRemoteExecutionTaskList":
                    return Changes<T_RemoteExecutionTask>("RemoteExecutionTasks.xml", t => t.RemoteExecutionTaskID, Arg<bool>(call, "allTasks"), t => t.Properties = Deleted(t.Properties));
                case "GetManagementTasks":
                    return Changes<T_ManagementTask>("ManagementTasks.xml", t => t.TaskID, Arg<bool>(call, "allTasks"), t => t.Properties = Deleted(t.Properties));
                case "SubmitScanData":
                    return Unknown(Arg<T_DataWithState[]>(call, "data").Select(d => d.TaskID), ScanTaskIDs());
                case "SubmitRemoteExecutionTaskResults":
                    return Unknown(Arg<T_RemoteExecutionTaskResult[]>(call, "results").Select(r => r.RemoteExecutionTaskID),
                        Read<T_RemoteExecutionTask>("RemoteExecutionTasks.xml").Select(t => t.RemoteExecutionTaskID)
                            .Concat(Read<T_ManagementTask>("ManagementTasks.xml").Select(t => t.TaskID))
                            .Concat(Read<T_Action>("ActionTasks.xml").SelectMany(a => a.Parameters ?? new T_Parameter[0]).Select(p => p.TaskID)));
                case "SendApplianceRestartedMessage":
                case "AddExclusion":
                case "ComponentStatusUpdate":
                case "SubmitAssetData":
                    return null;
                default:
                    throw new InvalidOperationException("Unknown method " + method);
            }
        }

        /// <summary>The module map, each empty SHA1 digest filled with the digest of the file served at the module's download path.</summary>
        private T_MMS_Module[] Modules()
        {
            T_MMS_Module[] modules = Read<T_MMS_Module>("Modules.xml");
            foreach (T_MMS_Module module in modules.Where(m => string.IsNullOrEmpty(m.SHA1Digest) && m.DownloadPath != null))
            {
                string file = FilePath(module.DownloadPath);
                if (file != null && File.Exists(file))
                {
                    module.SHA1Digest = SHA1Helper.encodeFile(file, null);
                }
            }
            return modules;
        }

        /// <summary>
        /// The entries of a list to hand out: all of them, or those changed since the agent last fetched the list;
        /// with 'markRemoved', also the entries gone since then, marked as removed.
        /// </summary>
        private T[] Changes<T>(string file, Func<T, int?> id, bool all, Action<T> markRemoved)
        {
            T[] current = Read<T>(file);
            Dictionary<int, string> before = HandedOut(file);
            Dictionary<int, string> now = new Dictionary<int, string>();
            List<T> result = new List<T>();
            foreach (T item in current)
            {
                string xml = ToXml(item);
                int key = id(item).GetValueOrDefault();
                string old;
                if (all || !before.TryGetValue(key, out old) || old != xml)
                {
                    result.Add(item);
                }
                now[key] = xml;
            }
            if (markRemoved != null)
            {
                foreach (KeyValuePair<int, string> gone in before.Where(b => !now.ContainsKey(b.Key)))
                {
                    T item = FromXml<T>(gone.Value);
                    markRemoved(item);
                    result.Add(item);
                }
            }
            handedOut[file] = now;
            return result.ToArray();
        }

        /// <summary>The ids handed out before that the list no longer holds.</summary>
        private int[] Gone<T>(string file, Func<T, int?> id)
        {
            HashSet<int> current = new HashSet<int>(Read<T>(file).Select(item => id(item).GetValueOrDefault()));
            return HandedOut(file).Keys.Where(key => !current.Contains(key)).ToArray();
        }

        private Dictionary<int, string> HandedOut(string file)
        {
            Dictionary<int, string> before;
            return handedOut.TryGetValue(file, out before) ? before : new Dictionary<int, string>();
        }

        private static T_ConfigValue[] Deleted(T_ConfigValue[] properties)
        {
            return (properties ?? new T_ConfigValue[0]).Where(p => !string.Equals(p.PKey, "Status", StringComparison.OrdinalIgnoreCase))
                .Concat(new[] { new T_ConfigValue { PKey = "Status", PValue = "deleted" } }).ToArray();
        }

        /// <summary>The enabled scan tasks and the topology jobs (Config/Topology.xml: the jobs' Key1).</summary>
        private IEnumerable<int?> ScanTaskIDs()
        {
            IEnumerable<int?> tasks = Read<T_TaskConfig>("ScanTasks.xml").Where(t => t.LastStatus != Disabled).Select(t => t.TaskID);
            IEnumerable<int?> topology = Read<T_Config>(Path.Combine("Config", "Topology.xml"))
                .SelectMany(c => c.ComplexValues ?? new T_Config[0]).Select(job => (int?)Convert.ToInt32(job.Key1));
            return tasks.Concat(topology);
        }

        /// <returns>the submitted task ids that the server does not know (deleted or disabled)</returns>
        private static int[] Unknown(IEnumerable<int?> submitted, IEnumerable<int?> known)
        {
            HashSet<int?> knownIDs = new HashSet<int?>(known);
            return submitted.Where(id => id.HasValue && !knownIDs.Contains(id)).Select(id => id.Value).Distinct().ToArray();
        }

        private static T Arg<T>(XmlElement call, string name)
        {
            XmlElement element = call.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == name);
            return element == null ? default(T) : (T)Serializer(typeof(T), name).Deserialize(new XmlNodeReader(element));
        }

        private static XmlSerializer Serializer(Type type, string elementName)
        {
            return new XmlSerializer(type, null, new Type[0], new XmlRootAttribute(elementName) { Namespace = Ns }, Ns);
        }

        #endregion

        #region Data folder

        private string DataPath(string file)
        {
            return Path.Combine(dataFolder, file);
        }

        /// <summary>A list file of the data folder (an absent file is an empty list).</summary>
        private T[] Read<T>(string file)
        {
            string path = DataPath(file);
            if (!File.Exists(path))
            {
                return new T[0];
            }
            using (FileStream stream = File.OpenRead(path))
            {
                return (T[])new XmlSerializer(typeof(T[])).Deserialize(stream) ?? new T[0];
            }
        }

        private static string ToXml<T>(T item)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, item);
            return writer.ToString();
        }

        private static T FromXml<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        /// <returns>the file under files/ served at a server path, or null for a path outside it</returns>
        private string FilePath(string serverPath)
        {
            string files = DataPath("files");
            string path = Path.GetFullPath(Path.Combine(files, Uri.UnescapeDataString(serverPath).TrimStart('/')));
            return path.StartsWith(files + Path.DirectorySeparatorChar) ? path : null;
        }

        private void ServeFile(HttpListenerContext context, string serverPath)
        {
            string path = FilePath(serverPath);
            if (path == null || !File.Exists(path))
            {
                Log("Download {0}: not found", serverPath);
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            byte[] content = File.ReadAllBytes(path);
            Log("Download {0}: {1} bytes", serverPath, content.Length);
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }

        #endregion

        #region XMPP over HTTP binding

        /// <summary>
        /// One poll of the agent's XMPP HTTP binding: the request opening a session is answered at once with the session id;
        /// a later poll, held up to the 'wait' seconds the agent asked for, answers
        /// a message "&lt;messageid&gt;1&lt;/messageid&gt;" (check your config) when CheckConfig.xml has changed since the
        /// last notice, "&lt;messageid&gt;2&lt;/messageid&gt;" (remote execution tasks waiting) when RemoteExecutionTasks.xml
        /// has, else an empty body.
        /// </summary>
        private void HttpBind(HttpListenerContext context)
        {
            XmlDocument poll = new XmlDocument();
            poll.Load(context.Request.InputStream);
            int wait;
            if (!int.TryParse(poll.DocumentElement.GetAttribute("wait"), out wait))
            {
                wait = 30;
            }
            string sid = poll.DocumentElement.GetAttribute("sid");
            bool opening = sid.Length == 0;
            if (opening)
            {
                sid = Guid.NewGuid().ToString("N");
                Log("http-bind: session {0} opened", sid);
            }

            string message = null;
            DateTime until = opening ? DateTime.UtcNow : DateTime.UtcNow.AddSeconds(wait);
            while (message == null && DateTime.UtcNow < until && listener.IsListening)
            {
                lock (sync)
                {
                    foreach (KeyValuePair<string, string> notice in Notices)
                    {
                        DateTime changed = File.GetLastWriteTimeUtc(DataPath(notice.Key));
                        if (message == null && changed != noticed[notice.Key])
                        {
                            noticed[notice.Key] = changed;
                            message = "<message from='server'><body>&lt;messageid&gt;" + notice.Value + "&lt;/messageid&gt;</body></message>";
                            Log("http-bind: {0} changed, update notice {1} sent", notice.Key, notice.Value);
                        }
                    }
                }
                if (message == null)
                {
                    Thread.Sleep(200);
                }
            }

            byte[] body = Encoding.UTF8.GetBytes("<body xmlns='http://jabber.org/protocol/httpbind' sid='" + sid + "'>" + message + "</body>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        #endregion

        private void Log(string format, params object[] args)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + string.Format(format, args);
            lock (listener)
            {
                Console.WriteLine(line);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
    }
}
