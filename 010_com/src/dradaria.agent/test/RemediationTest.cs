/*
 * Plugs the remediation module into the text-driven test framework. CreateTestData supplies a
 * RemediationTestData filled with defaults, FillTestData overwrites its fields from key=value
 * lines of a test file, and RunTest copies the fields into a request for the Remediation class in
 * RemediationModule.dll and executes it. TestFramework calls these in that order for each test
 * case, with a fresh data object each time, so values set in one case do not carry into the next.
 */
namespace dradaria.agent.test
{
    using dradaria.agent;
    using dradaria.agent.factory;
    using dradaria.agent.framework;
    using dradaria.agent.framework.util;
    using System;
    using System.Collections;

    [Serializable]
    public class RemediationTest : TestFrameworkComponent
    {
        private const int TYPE_REMEDIATION_TASK = 5;

        /// <summary>
        /// Called once per test case. The field defaults of the returned object are what RunTest
        /// sends for any key the test file leaves out.
        /// </summary>
        public override TestFrameworkData CreateTestData()
        {
            return new RemediationTestData();
        }

        public override void FillTestData(TestFrameworkData theData, string line)
        {
            RemediationTestData data = theData as RemediationTestData;
            // The line is split on '=' with empty pieces dropped, and it is used only if exactly
            // two pieces remain. For example, "targetURI = download" sets targetURI to "download",
            // while "targetURI=" (one piece) and "a=b=c" (three pieces) are skipped without any
            // message.
            string[] strArray = line.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
            if (strArray.GetLength(0) == 2)
            {
                string str = strArray[0].Trim();
                string str2 = strArray[1].Trim();
                // Keys are compared exactly, case included, so a line with any other key leaves
                // the data unchanged. No key here sets Framework4x64SCFilename, so that field
                // always keeps its default.
                if (str.CompareTo("actionType") == 0)
                {
                    data.actionType = str2;
                }
                else if (str.CompareTo("targetURI") == 0)
                {
                    data.targetURI = str2;
                }
                else if (str.CompareTo("FrameworkInstallationTimeout") == 0)
                {
                    data.FrameworkInstallationTimeout = str2;
                }
                else if (str.CompareTo("DownloadURI") == 0)
                {
                    data.DownloadURI = str2;
                }
                else if (str.CompareTo("Framework2x64Filename") == 0)
                {
                    data.Framework2x64Filename = str2;
                }
                else if (str.CompareTo("Framework2x64Checksum") == 0)
                {
                    data.Framework2x64Checksum = str2;
                }
                else if (str.CompareTo("Framework2x86Filename") == 0)
                {
                    data.Framework2x86Filename = str2;
                }
                else if (str.CompareTo("Framework2x86Checksum") == 0)
                {
                    data.Framework2x86Checksum = str2;
                }
                else if (str.CompareTo("Framework4x64Filename") == 0)
                {
                    data.Framework4x64Filename = str2;
                }
                else if (str.CompareTo("Framework4x64Checksum") == 0)
                {
                    data.Framework4x64Checksum = str2;
                }
                else if (str.CompareTo("Framework4x64SCChecksum") == 0)
                {
                    data.Framework4x64SCChecksum = str2;
                }
                else if (str.CompareTo("Framework4x86Filename") == 0)
                {
                    data.Framework4x86Filename = str2;
                }
                else if (str.CompareTo("Framework4x86Checksum") == 0)
                {
                    data.Framework4x86Checksum = str2;
                }
                else if (str.CompareTo("productInstallTimeout") == 0)
                {
                    data.productInstallTimeout = str2;
                }
                else if (str.CompareTo("productFileName") == 0)
                {
                    data.productFileName = str2;
                }
                else if (str.CompareTo("productChecksum") == 0)
                {
                    data.productChecksum = str2;
                }
                else if (str.CompareTo("InstallerType") == 0)
                {
                    data.InstallerType = str2;
                }
                else if (str.CompareTo("Option1Value") == 0)
                {
                    data.Option1Value = str2;
                }
                else if (str.CompareTo("Option4Value") == 0)
                {
                    data.Option4Value = str2;
                }
                else if (str.CompareTo("username") == 0)
                {
                    data.username = str2;
                }
                else if (str.CompareTo("password") == 0)
                {
                    data.password = str2;
                }
            }
        }

        /// <summary>
        /// Returns true whenever Execute returns without throwing, because the module's response is
        /// never examined. An exception propagates to ProcessOneTestFile, which logs it and marks
        /// the file as failed.
        /// </summary>
        public override bool RunTest(TestFrameworkData theData)
        {
            bool flag = true;
            Hashtable details = new Hashtable();
            RemediationTestData data = theData as RemediationTestData;
            details.Add(Keys.TASK_ID, "203");
            // The task ID is the same, "203", for every test case; the service ID comes from
            // ModuleInfo.
            details.Add(Keys.SERVICE_ID, ModuleInfo.REMEDIATION_TASK_SERVICE_ID);
            details.Add(Keys.ActionType, data.actionType);
            details.Add("TargetURI", data.targetURI);
            details.Add("FrameworkInstallationTimeout", data.FrameworkInstallationTimeout);
            // DownloadURI is added even when it was never set, since Hashtable allows null values.
            // Every key in this table is distinct, because Add throws on a duplicate key.
            details.Add("DownloadURI", data.DownloadURI);
            // Some fields go out under different key names. Framework2x64Filename is sent as
            // Option6Value, Framework2x86Filename as Option3Value and Framework2x86Checksum as
            // Option5Value. Further down, productInstallTimeout, productFileName and
            // productChecksum are sent as AgentInstallationTimeout, Filename and SHA1Digest.
            details.Add("Option6Value", data.Framework2x64Filename);
            details.Add("Framework2x64Checksum", data.Framework2x64Checksum);
            details.Add("Option3Value", data.Framework2x86Filename);
            details.Add("Option5Value", data.Framework2x86Checksum);
            details.Add("Framework4x64Filename", data.Framework4x64Filename);
            details.Add("Framework4x64Checksum", data.Framework4x64Checksum);
            details.Add("Framework4x64SCFilename", data.Framework4x64SCFilename);
            details.Add("Framework4x64SCChecksum", data.Framework4x64SCChecksum);
            details.Add("Framework4x86Filename", data.Framework4x86Filename);
            details.Add("Framework4x86Checksum", data.Framework4x86Checksum);
            details.Add("AgentInstallationTimeout", data.productInstallTimeout);
            details.Add("Filename", data.productFileName);
            details.Add("SHA1Digest", data.productChecksum);
            details.Add("InstallerType", data.InstallerType);
            details.Add("Option1Value", data.Option1Value);
            details.Add("Option4Value", data.Option4Value);
            details.Add("username", data.username);
            details.Add("password", data.password);
            DTORequest request = new DTORequest(details);
            // The scheduler is set on the request before the module class is loaded and executed.
            request.setScheduler("OnceNow", null);
            NBaseModule instanceOfClass = InstanceFactory.GetInstanceOfClass("RemediationModule.dll", "dradaria.agent.module.RemediationModule.Remediation");
            instanceOfClass.Execute(request);
            return flag;
        }

        /// <summary>
        /// Holds one test case's settings, all as strings. FillTestData overwrites them and RunTest
        /// reads them, so no value is parsed as a number here.
        /// </summary>
        [Serializable]
        public class RemediationTestData : TestFrameworkData
        {
            public string actionType = "Install";
            public string targetURI = "download";

            public string FrameworkInstallationTimeout = "3600";
            /// <summary>
            /// Has no default, so it stays null unless the test file supplies DownloadURI.
            /// </summary>
            public string DownloadURI;
            public string Framework2x64Filename = "NetFx64.exe";
            /// <summary>
            /// Each checksum defaults to "0" unless the test file gives a value.
            /// </summary>
            public string Framework2x64Checksum = "0";
            public string Framework2x86Filename = "dotnetfx.exe";
            public string Framework2x86Checksum = "0";
            public string Framework4x64Filename = "dotNetFx40_Full_x86_x64.exe";
            public string Framework4x64Checksum = "0";
            public string Framework4x64SCFilename = "dotNetFx40_Full_x86_x64_SC.exe";
            public string Framework4x64SCChecksum = "0";
            public string Framework4x86Filename = "dotNetFx40_Full_x86.exe";
            public string Framework4x86Checksum = "0";

            public string productInstallTimeout = "900";
            public string productFileName = "agentinstall.exe";
            public string productChecksum = "123";
            public string InstallerType = "Probe";
            public string Option1Value = "1";
            public string Option4Value = "0";
            /// <summary>
            /// Username and password are empty by default, and RunTest still sends both keys with
            /// empty values rather than leaving them out.
            /// </summary>
            public string username = string.Empty;
            public string password = string.Empty;
        }
    } 
}
