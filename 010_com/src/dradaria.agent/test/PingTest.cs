/*
 * Drives the PING class of TCPModule.dll three times with hand-built requests and logs each
 * response. start picks the argument sets, and simulateCall turns them into a Hashtable keyed by
 * the Keys constants. simulateCall_MissingParam reuses simulateCall but passes null as the
 * timeout.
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
                                                                                                        internal class PingTest
    {
        /// <summary>
        /// One logger for the type, created by the static initializer before the class is first
        /// used.
        /// </summary>
        public static dradaria.agent.framework.AgentLog Logger = new dradaria.agent.framework.AgentLog(LogManager.GetLogger(typeof(PingTest)), null, null);

                        public void start()
                        {
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.Info("1. Simulating a sucessful scan with all parameters");
                            }
                            simulateCall("www.google.com", "2000000", "20", "4", "32", "128");
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.Info("3. Simulating a sucessful scan with all parameters");
                            }
                            // Uses the same numbers as the first run, but with a target string
                            // that is not a complete dotted address.
                            simulateCall("145.25.b", "20000", "20", "4", "32", "128");
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.Info("3. Simulating a msiconfigred by NOT specifying mandatory INPUT param: Target URI");
                            }
                            // The arguments land one slot over from their names. The request gets
                            // a null timeout, interval "20000", packet number "", packet size "4"
                            // and TTL "32".
                            simulateCall_MissingParam("145.25.b", "20000", "", "4", "32");
                        }

                        private void simulateCall(string targetUri, string timeout, string interval, string package_number, string package_size, string default_ttl)
                        {
                            Hashtable details = new Hashtable();
                            details.Add(Keys.TASK_ID, "123123");
                            details.Add(Keys.TARGET_URI, targetUri);
                            details.Add(Keys.TIMEOUT_VAL, timeout);
                            details.Add(Keys.INTERVAL, interval);
                            details.Add(Keys.PACKET_NUMBER, package_number);
                            details.Add(Keys.PACKET_SIZE, package_size);
                            details.Add(Keys.DEFAULT_TTL, default_ttl);
                            DTORequest request = new DTORequest(details);
                            // The module class is resolved from the assembly file name and the
                            // full class name on every call.
                            NBaseModule instanceOfClass = InstanceFactory.GetInstanceOfClass("TCPModule.dll", "dradaria.agent.module.tcp.PING");
                            DTOResponse response = instanceOfClass.Execute(request);
                            // Because of this guard, dumpToString runs only when Info logging is
                            // on, so a disabled level never builds the dump.
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.Info(response.dumpToString());
                            }
                        }

                        private void simulateCall_MissingParam(string targetUri, string interval, string package_number, string package_size, string default_ttl)
                        {
                            // Hashtable accepts null values, so TIMEOUT_VAL is still present in
                            // the request as a key whose value is null.
                            simulateCall(targetUri, null, interval, package_number, package_size, default_ttl);
                        }
    } 
}
