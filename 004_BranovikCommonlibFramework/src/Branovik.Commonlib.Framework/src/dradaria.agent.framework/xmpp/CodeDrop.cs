using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.xmpp
{
    /// <summary>The results of the code drops applied to this agent (the CodeDrop-*.xml files that the update client
    /// writes into Config\AppliedCodeDrops), reported to the server.</summary>
    public static class CodeDrop
    {
        private static readonly string[] Fields = { "CodeDropID", "CodeDropFileName", "ApplyTime", "Status", "FinalStatus" };

        public static string AppliedCodeDropsFolder
        {
            get { return Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName, "Config", "AppliedCodeDrops"); }
        }

        /// <summary>One entry per applied code drop file: its id, file, apply time, status and final status.</summary>
        public static List<Dictionary<string, string>> CollectCodeDropResults(IAgentLog logger)
        {
            List<Dictionary<string, string>> results = new List<Dictionary<string, string>>();
            if (!Directory.Exists(AppliedCodeDropsFolder)) return results;
            foreach (string file in Directory.GetFiles(AppliedCodeDropsFolder, "CodeDrop-*.xml"))
            {
                try
                {
                    XmlDocument doc = new XmlDocument { XmlResolver = null };
                    doc.Load(file);
                    Dictionary<string, string> result = new Dictionary<string, string>();
                    foreach (string field in Fields)
                    {
                        XmlNode node = doc.DocumentElement.SelectSingleNode(field);
                        result[field] = node == null ? "" : node.InnerText;
                    }
                    results.Add(result);
                }
                catch (Exception e)
                {
                    if (logger.IsWarnEnabled) logger.WarnFormat("Code drop result {0} not read: {1}", file, e.Message);
                }
            }
            return results;
        }

        /// <summary>Sends the results to the server as the component status "CodeDrop", one item per code drop.</summary>
        public static void SubmitCodeDropResults(List<Dictionary<string, string>> statsList, IAgentLog logger)
        {
            List<T_Config> status = new List<T_Config>();
            foreach (Dictionary<string, string> stats in statsList)
            {
                OneDeepComplexTConfig item = new OneDeepComplexTConfig("CodeDrop");
                foreach (KeyValuePair<string, string> value in stats) item.AddComplexValue(value.Key, value.Value);
                status.AddRange(item.ToArray());
            }
            if (logger.IsInfoEnabled) logger.InfoFormat("Submitting {0} code drop result(s)", status.Count);
            ServerProxy.Instance.ComponentStatusUpdate(status.ToArray());
        }
    }
}
