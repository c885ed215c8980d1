using System;
using System.Management;
using System.Threading;

namespace dradaria.agent.framework.wmi.common
{
    /// <summary>Starts processes through WMI Win32_Process.Create (on the local machine when no connection is given).</summary>
    public partial class ProcessCommand
    {
        private const int WaitPollMilliseconds = 1000;
        private readonly WMIConnection connection;

        public ProcessCommand(WMIConnection connection)
        {
            this.connection = connection ?? new WMIConnection(".", @"root\cimv2", null, null);
        }

        /// <summary>
        /// Starts the command line; returns Win32_Process.Create's ReturnValue (0 = started).
        /// With waitForExit, returns only after the started process has ended.
        /// </summary>
        public uint CreateProcess(string commandLine, string currentDirectory, bool waitForExit)
        {
            using (ManagementClass processClass = new ManagementClass(connection.Scope, new ManagementPath("Win32_Process"), null))
            using (ManagementBaseObject inParams = processClass.GetMethodParameters("Create"))
            {
                inParams["CommandLine"] = commandLine;
                if (!string.IsNullOrEmpty(currentDirectory))
                {
                    inParams["CurrentDirectory"] = currentDirectory;
                }

                using (ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null))
                {
                    uint returnValue = Convert.ToUInt32(outParams["ReturnValue"]);
                    if (returnValue == 0 && waitForExit)
                    {
                        WaitForExit(Convert.ToUInt32(outParams["ProcessId"]));
                    }
                    return returnValue;
                }
            }
        }

        private void WaitForExit(uint processId)
        {
            WQLCommand query = new WQLCommand(connection);
            while (true)
            {
                using (ManagementObjectCollection running = query.ExecuteWQL("SELECT ProcessId FROM Win32_Process WHERE ProcessId = " + processId))
                {
                    if (running.Count == 0)
                    {
                        return;
                    }
                }
                Thread.Sleep(WaitPollMilliseconds);
            }
        }
    }
}
