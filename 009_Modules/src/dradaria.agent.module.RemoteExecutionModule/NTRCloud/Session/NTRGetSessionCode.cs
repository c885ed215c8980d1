/*
 * Returns a session code, read from the SessionCode element under NTRConfig in NTRConfig.xml in
 * the agent's config folder; when that yields nothing, the value comes from the POST and GET
 * helpers instead.
 */
using System;
using System.Net;
using System.Xml;
using dradaria.agent.framework;
using dradaria.agent.framework.amt;
using dradaria.agent.framework.util;
using Microsoft.Win32;

namespace dradaria.agent.module.RemoteExecutionModule.NTRCloud.Session
{

    public class NTRGetSessionCode
    {
        AgentLog logger;
        NetworkCredential ntrCredentials = new NetworkCredential("<NTR_USERNAME>", "<NTR_PASSWORD>");

        public NTRGetSessionCode(AgentLog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Get the session code from the configuration file. If the configuration file is not
        /// present or holds no session code, the remote request is used instead.
        /// </summary>
        /// <returns></returns>
        public string GetSessionCode()
        {
            // Only a non-empty code from the file returns early; an empty element counts as
            // missing.
            string sessionCode = ReadSessionCodeFromConfig();

            if (!string.IsNullOrEmpty(sessionCode))
            {
                return sessionCode;
            }

            POST();

            string url = string.Empty;
            logger.InfoFormat("\nResponse received was {0}", url);

            // GET is passed an empty url, and its string is returned unchanged.
            string sessionCode1 = GET(url);

            return sessionCode1;
        }

        /// <summary>
        /// Read the session code from configuration file.
        /// </summary>
        /// <returns></returns>
        string ReadSessionCodeFromConfig()
        {
            try
            {
                string ntrConfigFile = Utility.GetConfigFolder() + "\\NTRConfig.xml";
                string xPath = @"//NTRConfig/SessionCode";

                XmlDocument ntrConfig = new XmlDocument();
                ntrConfig.Load(ntrConfigFile);
                // Returns the trimmed text of the first matching node; later SessionCode elements
                // are ignored.
                XmlNodeList nodeList = ntrConfig.SelectNodes(xPath);
                if (nodeList.Count != 0)
                {
                    foreach (XmlNode pidNode in nodeList)
                    {
                        return pidNode.InnerText.Trim();
                    }
                }
            }
            catch (Exception e)
            {
                // A missing or malformed file ends here, is logged only when error logging is on,
                // and gives an empty string.
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** Failed to get the PID. Error: {0}", e.Message);
                }
                return String.Empty;
            }

            return String.Empty;
        }

        string POST()
        {
            return string.Empty;
        }

        string GET(string url)
        {
            return String.Empty;
        }
    }
}
