/*
 * Runs four monitor calls in a fixed order, each with a different host or credential pair, against
 * a class loaded at run time, and logs each response. start drives the sequence. simulateCall
 * builds a Hashtable of task parameters and wraps it in a DTORequest with task id 221. It then
 * loads the monitor class from IntelAMTModule.dll through InstanceFactory, calls Execute and logs
 * the dumped response.
 */
using System;
using System.Collections;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.util;


namespace dradaria.agent.test
{
    class IntelAMTTest
    {
        public static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(IntelAMTTest)), null, null);

        public void start()
        {
            if (Logger.IsInfoEnabled) Logger.Info("1. Simulating a success IntelAMT monitor call");
            simulateCall("192.168.40.159", 200, "admin", "PASSWORD_PLACEHOLDER");

            if (Logger.IsInfoEnabled) Logger.Info("2a. Simulating an unsucessful call Simulating an unsucessful call with URI points to non-amt device");
            simulateCall("192.168.40.11", 200, "admin", "PASSWORD_PLACEHOLDER");

            if (Logger.IsInfoEnabled) Logger.Info("2b. Simulating an unsucessful call with invalid user/passwd");
            simulateCall("192.168.40.159", 200, "admin", "test");

            if (Logger.IsInfoEnabled) Logger.Info("2b. Simulating an unsucessful call with missing parameters");
            simulateCall("192.168.40.159", 200, "admin", "");

        }

        private void simulateCall(string strUri, int timeout, 
            string user, string pass ){
            Hashtable cfgs = new Hashtable();
            cfgs.Add(Keys.TARGET_URI, strUri);
            cfgs.Add(Keys.TIMEOUT_VAL, timeout.ToString());
            cfgs.Add(Keys.PORT, "16992");

            // User and password keys are added only when non-empty, so the fourth call, with an
            // empty password, sends a request that has no password key at all rather than an empty
            // value.
            if(!String.IsNullOrEmpty(user))
                cfgs.Add(Keys.INTELAMT_USER, user);
            if(!String.IsNullOrEmpty(pass))
                cfgs.Add(Keys.INTERAMT_PASSWORD, pass);

            cfgs.Add(Keys.INTERAMT_NORMALRES, "0,11");

            DTORequest dtoreq = new DTORequest();
            dtoreq.TaskID = 221;
            // The parameters reach the module only through SetTaskParameters, so every key must be
            // in the table before this call.
            dtoreq.SetTaskParameters(cfgs);

            NBaseModule intelAMTmodule =InstanceFactory.GetInstanceOfClass(
                "IntelAMTModule.dll", "dradaria.agent.module.IntelAMTModule.IntelAMTMonitor");

            DTOResponse dtores = intelAMTmodule.Execute(dtoreq);
            // The check on IsInfoEnabled means the response dump is built only when info logging
            // is on.
            if (Logger.IsInfoEnabled) Logger.Info(dtores.dumpToString());
        }


    }
}
