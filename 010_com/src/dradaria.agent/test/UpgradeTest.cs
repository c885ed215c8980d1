/*
 * Runs an upgrade test driven by key=value lines. CreateTestData yields an UpgradeTestData with
 * upgradeType 0, FillTestData sets at most one field per line, and RunTest turns the collected
 * fields into a request for the Upgrade class loaded from an upgrade module DLL. upgradeType picks
 * the request shape: 1 sends agent installer fields, 2 sends WSP installer fields, and any other
 * value sends neither those fields nor task and service ids. start and the simulate methods build
 * fixed requests directly and never read the parsed data.
 */
using System;
using System.Collections;

using dradaria.agent.framework;
using dradaria.agent.factory;
using dradaria.agent.framework.util;


namespace dradaria.agent.test
{
    public class UpgradeTest: TestFrameworkComponent
    {
        public class UpgradeTestData : TestFrameworkData
        {
            /// <summary>
            /// Read only by RunTest: 1 selects the agent installer branch and 2 the WSP installer
            /// branch, and the constructor's default of 0 matches neither.
            /// </summary>
            public int upgradeType;
            public string upgradeVersion;

            /// <summary>
            /// The installer name, URL, MD5 and size are kept as raw strings and copied into the
            /// request unparsed, so no format is checked here.
            /// </summary>
            public string WSPinstallName;
            public string WSPinstallURL;
            public string WSPinstallMD5;
            public string WSPinstallSize;

            public string AgentinstallName;
            public string AgentinstallURL;
            public string AgentinstallMD5;
            public string AgentinstallSize;

            /// <summary>
            /// Copied unchanged into the request as Option4Value.
            /// </summary>
            public string allowReboot;

            public UpgradeTestData()
            {
                this.upgradeType = 0;
            }
        }

        public override TestFrameworkData CreateTestData()
        {
            UpgradeTestData data = new UpgradeTestData();
            return data;
        }

        public override void FillTestData(TestFrameworkData theData, string line)
        {
            // theData must be the UpgradeTestData from CreateTestData; for any other type the as
            // cast gives null.
            UpgradeTestData data = theData as UpgradeTestData;

            // With RemoveEmptyEntries, only lines with exactly two non-empty sides are used:
            // "upgradeVersion=" and "=5" give one part and "a=b=c" gives three, so all three are
            // ignored.
            string[] parts = line.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.GetLength(0) == 2)
            {
                string key = parts[0].Trim();
                string value = parts[1].Trim();

                // A key matches when CompareTo returns zero, and unknown keys fall through every
                // branch. For upgradeType, a non-numeric value fails TryParse and leaves the field
                // as it was, but the return still ends the method.
                if (key.CompareTo("upgradeType") == 0)
                {
                    try
                    {
                        int m;
                        if (Int32.TryParse(value, out m))
                        {
                            data.upgradeType = m;
                        }
                        return;
                    }catch (Exception ){
                        //eat it
                    }
                }

                if (key.CompareTo("upgradeVersion") == 0)
                {
                    data.upgradeVersion = value;
                    return;
                }

                if (key.CompareTo("WSPinstallName") == 0)
                {
                    data.WSPinstallName = value;
                    return;
                }
                if (key.CompareTo("WSPinstallURL") == 0)
                {
                    data.WSPinstallURL = value;
                    return;
                }
                if (key.CompareTo("WSPinstallMD5") == 0)
                {
                    data.WSPinstallMD5 = value;
                    return;
                }
                if (key.CompareTo("WSPinstallSize") == 0)
                {
                    data.WSPinstallSize = value;
                    return;
                }
                if (key.CompareTo("AgentinstallName") == 0)
                {
                    data.AgentinstallName = value;
                    return;
                }
                if (key.CompareTo("AgentinstallURL") == 0)
                {
                    data.AgentinstallURL = value;
                    return;
                }
                if (key.CompareTo("AgentinstallMD5") == 0)
                {
                    data.AgentinstallMD5 = value;
                    return;
                }
                if (key.CompareTo("AgentinstallSize") == 0)
                {
                    data.AgentinstallSize = value;
                    return;
                }
                if (key.CompareTo("allowReboot") == 0)
                {
                    data.allowReboot = value;
                    return;
                }
                
            }
        }
        public override bool RunTest(TestFrameworkData theData)
        {
            bool result = true;

            Hashtable reqData = new Hashtable();
            UpgradeTestData theUpgradeTestData = theData as UpgradeTestData;

            if (theUpgradeTestData.upgradeType == 1)
            {
                // Type 1 stores task id 0 as a boxed int and the service id as the string "200".
                // Type 2 stores task id 203 and the ModuleInfo upgrade service id as they are.
                reqData.Add(Keys.TASK_ID, (0));
                reqData.Add(Keys.SERVICE_ID, (200).ToString());
            }
            else if (theUpgradeTestData.upgradeType == 2)
            {
                reqData.Add(Keys.TASK_ID, (203));
                reqData.Add(Keys.SERVICE_ID,(dradaria.agent.framework.util.ModuleInfo.UPGRADE_TASK_SERVICE_ID));

            }
            
            // Version and Option4Value are added for every type, as null when FillTestData never
            // set them.
            reqData.Add("Version", theUpgradeTestData.upgradeVersion);
            if (theUpgradeTestData.upgradeType == 1)
            { 
                reqData.Add("WinNTAgentInstallName", theUpgradeTestData.AgentinstallName);
                reqData.Add("WinNTAgentInstallURL", theUpgradeTestData.AgentinstallURL);
                reqData.Add("WinNTAgentInstallMD5", theUpgradeTestData.AgentinstallMD5);
                reqData.Add("WinNTAgentInstallSize", theUpgradeTestData.AgentinstallSize);
            }
            else if (theUpgradeTestData.upgradeType == 2) { 
                
                reqData.Add("WSPInstallName", theUpgradeTestData.WSPinstallName);
                reqData.Add("WSPInstallURL", theUpgradeTestData.WSPinstallURL);
                reqData.Add("WSPInstallMD5", theUpgradeTestData.WSPinstallMD5);
                reqData.Add("WSPInstallSize", theUpgradeTestData.WSPinstallSize);

            }
            reqData.Add("Option4Value", theUpgradeTestData.allowReboot);

            // The request is scheduled as OnceNow before Execute, and the response Execute returns
            // is not read, so it has no effect on RunTest's result.
            DTORequest dtoreq = new DTORequest(reqData);
            dtoreq.setScheduler("OnceNow");
            NBaseModule module = InstanceFactory.GetInstanceOfClass("upgradeModule.dll", "dradaria.agent.module.upgrade.Upgrade");
            module.Execute(dtoreq);

            return result;
        }


        /// <summary>
        /// Runs only the full agent upgrade simulation.
        /// </summary>
        public void start()
        {
             simulateAgentFullUpgrade();


        }
        /// <summary>
        /// Requests an upgrade of two module DLLs, listed as a string array under FileList, with
        /// task id "203" given as a string and a null Version.
        /// </summary>
        public void simulateModuleUpgrade() {

            Hashtable reqData = new Hashtable();
            reqData.Add(Keys.TASK_ID, "203");
            reqData.Add(Keys.SERVICE_ID, (dradaria.agent.framework.util.ModuleInfo.UPGRADE_TASK_SERVICE_ID));

            reqData.Add("FileList", new string[] {"TCPModule.dll", "SnmpModule.dll"});

            Hashtable hashTable = new Hashtable();
            hashTable["TCPModule.dll"] = "EC-4B-8D-48-B8-6B-0D-F2-64-4D-44-39-94-4B-C1-F3";
            hashTable["SnmpModule.dll"] = "56-CA-2C-9E-8E-E5-4D-D5-28-FC-4F-E3-56-BD-6C-C8";
             

            
            reqData.Add("Version", null); 
            DTORequest dtoreq = new DTORequest(reqData);
            dtoreq.setScheduler("OnceNow");
            NBaseModule module = InstanceFactory.GetInstanceOfClass("UpgradeModule.dll", "dradaria.agent.module.upgrade.Upgrade");
            module.Execute(dtoreq);
        }



        /// <summary>
        /// Uses task id "0" as a string and service id 200 as an int, the reverse of RunTest's
        /// types for type 1, and sends fixed WSP installer values with a null Version.
        /// </summary>
        public void simulateAgentFullUpgrade()
        {
            Hashtable reqData = new Hashtable();

    
            reqData.Add(Keys.TASK_ID, "0");
            reqData.Add(Keys.SERVICE_ID, (200));

            Hashtable fileList = new Hashtable();

            reqData.Add("Version", null);
            reqData.Add("WSPInstallName", "Windows Probe");
            reqData.Add("WSPInstallURL", "url");
            reqData.Add("WSPInstallMD5", "0");
            reqData.Add("WSPInstallSize", "0");

            DTORequest dtoreq = new DTORequest(reqData);
            dtoreq.setScheduler("OnceNow");
            NBaseModule module = InstanceFactory.GetInstanceOfClass("UpgradeModule.dll", "dradaria.agent.module.upgrade.Upgrade");
            module.Execute(dtoreq);

        }

        public void simulateUpdateClientUpgrade() { }
    }
    
}
