/*
 * Drives the Telnet class of TCPModule.dll with hand-built requests and logs each response at Info
 * level. start runs simulateCall twice against the same target: first with port "23", then with
 * the non-numeric port "x". simulateCall_MissingParam builds a request with a different key set
 * for the same class.
 */
namespace dradaria.agent.test
{
    using dradaria.agent.factory;
    using dradaria.agent.framework;
    using dradaria.agent.framework.util;
    using System;
    using System.Collections;
    using log4net;

    [Serializable]
    internal class TelnetTest
    {
        /// <summary>
        /// Logger shared by every instance, built once over the log4net logger for this type.
        /// </summary>
        public static dradaria.agent.framework.AgentLog Logger = new dradaria.agent.framework.AgentLog(LogManager.GetLogger(typeof(TelnetTest)), null, null);


                        public void start()
                        {
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.Info("1. Simulating a sucessful scan with all parameters");
                            }
                            // The command string is empty, but the SEND_CMD_STRING key is still
                            // added with that empty value.
                            simulateCall("127.0.0.1", "23", "20000", "");
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.Info("3. Simulating a sucessful scan with all parameters");
                            }
                            simulateCall("127.0.0.1", "x", "20000", "");
                        }

                        /// <summary>
                        /// Builds a request with TASK_ID, TARGET_URI, PORT, TIMEOUT_VAL and
                        /// SEND_CMD_STRING, all as strings, then resolves the Telnet class by
                        /// assembly file and class name on each call.
                        /// </summary>
                        private void simulateCall(string targetUri, string port, string timeout, string cmdString)
                        {
                            Hashtable details = new Hashtable();
                            details.Add(Keys.TASK_ID, "123123");
                            details.Add(Keys.TARGET_URI, targetUri);
                            details.Add(Keys.PORT, port);
                            details.Add(Keys.TIMEOUT_VAL, timeout);
                            details.Add(Keys.SEND_CMD_STRING, cmdString);
                            DTORequest request = new DTORequest(details);
                            NBaseModule instanceOfClass = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.Telnet");
                            DTOResponse response = instanceOfClass.Execute(request);
                            // The guard keeps dumpToString from running when Info logging is off.
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.Info(response.dumpToString());
                            }
                        }

                        /// <summary>
                        /// Unlike simulateCall, this request has no PORT key. It adds
                        /// GenericTCP_Prefix and VALIDATING_STRING alongside the target, timeout
                        /// and command string.
                        /// </summary>
                        private void simulateCall_MissingParam(string targetUri, string port, string timeout, string prefix, string validating_string, string cmdString)
                        {
                            Hashtable details = new Hashtable();
                            details.Add(Keys.TASK_ID, "123123");
                            details.Add(Keys.TARGET_URI, targetUri);
                            details.Add(Keys.TIMEOUT_VAL, timeout);
                            details.Add(Keys.GenericTCP_Prefix, prefix);
                            details.Add(Keys.VALIDATING_STRING, validating_string);
                            details.Add(Keys.SEND_CMD_STRING, cmdString);
                            DTORequest request = new DTORequest(details);
                            NBaseModule instanceOfClass = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.Telnet");
                            DTOResponse response = instanceOfClass.Execute(request);
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.Info(response.dumpToString());
                            }
                        }
    } 
}
