/*
 * Serves as the base for remote-control tasks: Execute runs ParseParameter, DoBeforeLaunch, Launch
 * and DoAfterLaunch in order, then returns GenerateTaskResult, and lets any exception reach the
 * caller. Subclasses supply DoBeforeLaunch and Launch and use the unique directory ID, user name
 * and remote-control task ID read during parsing. ExtractSingleTargetIP checks whether a parameter
 * set names exactly one target.
 */
using System;
using System.Collections;

using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using RemoteControl;
using log4net.Appender;

namespace dradaria.agent.module.RemoteExecutionModule.LocalRC
{
    // LocalRCTask is an abstract class that all local RC task types will inherit from.
    // Local RC Tasks are sent from the server (to both LightAgents and NormalAgents)
    // to perform tasks on the local RC task, i.e. Copy RC binaries, stop/start rc processes,
    // look for RC exceptions, etc.
    abstract class LocalRCTask : RemoteExecutionBase
    {
        protected string userName = string.Empty;
        protected const int RC_TASK_SUCCESS = 0;
        protected const int RC_TASK_FAILURE = 1;

        protected const int CONNECTIVITY_FAILURE_ERROR_CODE = 999;

        protected string uniqueID;  // for the current directory of the RC Binaries
        protected int remoteControlTaskID; // for logging mechanism



        protected abstract void DoBeforeLaunch();
        protected abstract void Launch();

        /// <summary>
        /// Built by plain concatenation of the base directory and uniqueID, with no separator added
        /// between them.
        /// </summary>
        protected string RCTaskDirectory
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory + uniqueID;
            }
        }

        public static bool ExtractSingleTargetIP(
            Hashtable taskParameters, out string ipAddress)
        {
            string goodIP = null;

            ipAddress = goodIP;

            object ipsObject = taskParameters[KEY_TARGETIPS];
            if (ipsObject == null)
            {
                return false;
            }

            // A value that is not a string becomes null through as and is treated like a missing
            // one.
            string ipsString = ipsObject as string;
            if (string.IsNullOrEmpty(ipsString))
            {
                return false;
            }

            if (ipsString.EndsWith(";"))
            {
                // TrimEnd removes every trailing semicolon, so "a;;" becomes "a"; a value made
                // only of semicolons becomes empty, splits into one empty entry and returns true
                // with an empty address.
                ipsString = ipsString.TrimEnd(';');
            }

            string[] targetIPs = ipsString.Split(';');
            if (targetIPs.Length == 0)
            {
                return false;
            }

            if (targetIPs.Length == 1)
            {
                ipAddress = targetIPs[0];
                return true;
            }

            return false;
        }


        /// <summary>
        /// Simple test class to test ExtractSingleTargetIP()
        /// </summary>
        class TestExtractSingleTargetIP
        {
            /// <summary>
            /// Prints the outcome of each case: no key, one address, two addresses, a null value
            /// and an empty string, all under the literal key "TargetIPs".
            /// </summary>
            static void Main(string[] args)
            {
                Test1();
                Test2();
                Test3();
                Test4();
                Test5();

                Console.WriteLine("Done");
                Console.ReadLine();
            }

            private static void Test1()
            {
                Console.WriteLine("Test1");

                Hashtable taskParameters = new Hashtable();

                string targetIP;
                bool singleIP = LocalRCTask.ExtractSingleTargetIP(taskParameters, out targetIP);

                Console.WriteLine("singleIP: " + singleIP);
                Console.WriteLine("targetIP: " + targetIP);
            }

            private static void Test2()
            {
                Console.WriteLine("Test2");

                Hashtable taskParameters = new Hashtable();

                taskParameters.Add("TargetIPs", "192.168.20.10");

                string targetIP;
                bool singleIP = LocalRCTask.ExtractSingleTargetIP(taskParameters, out targetIP);

                Console.WriteLine("singleIP: " + singleIP);
                Console.WriteLine("targetIP: " + targetIP);
            }

            private static void Test3()
            {
                Console.WriteLine("Test3");

                Hashtable taskParameters = new Hashtable();

                taskParameters.Add("TargetIPs", @"192.168.20.10;192.168.20.11");

                string targetIP;
                bool singleIP = LocalRCTask.ExtractSingleTargetIP(taskParameters, out targetIP);

                Console.WriteLine("singleIP: " + singleIP);
                Console.WriteLine("targetIP: " + targetIP);
            }

            private static void Test4()
            {
                Console.WriteLine("Test4");

                Hashtable taskParameters = new Hashtable();

                taskParameters.Add("TargetIPs", null);

                string targetIP;
                bool singleIP = LocalRCTask.ExtractSingleTargetIP(taskParameters, out targetIP);

                Console.WriteLine("singleIP: " + singleIP);
                Console.WriteLine("targetIP: " + targetIP);
            }

            private static void Test5()
            {
                Console.WriteLine("Test5");

                Hashtable taskParameters = new Hashtable();

                taskParameters.Add("TargetIPs", "");

                string targetIP;
                bool singleIP = LocalRCTask.ExtractSingleTargetIP(taskParameters, out targetIP);

                Console.WriteLine("singleIP: " + singleIP);
                Console.WriteLine("targetIP: " + targetIP);
            }

        }

        /// <summary>
        /// Parse errors are logged and rethrown unchanged, so the caller still receives the
        /// original exception and stack.
        /// </summary>
        protected override void ParseParameter(Hashtable taskParameter)
        {
            try
            {
                base.ParseParameter(taskParameter);

                ParseParameter(taskParameter, KEY_UNIQUEID, ref uniqueID);

                ParseParameter(taskParameter, "Username", ref userName);

                ParseParameter(taskParameter, "RemoteControlTaskId", ref remoteControlTaskID, 0);
            }
            catch (Exception e)
            {
                Logger.ErrorFormat("ParseParameter() Exception: {0}", e.Message);
                throw;
            }
        }
        
        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {

            if (Logger.IsInfoEnabled)
            {
                Logger.Info("Execute - begin");
            }

            // A failure in any step skips the later ones, including DoAfterLaunch and
            // GenerateTaskResult.
            try
            {
                ParseParameter(taskParameter);
                DoBeforeLaunch();
                Launch();
                DoAfterLaunch();

                return GenerateTaskResult();
            }
            finally
            {
                // Logged whether the steps succeed or throw.
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Execute - end");
                }
            }
        }


    }
}
