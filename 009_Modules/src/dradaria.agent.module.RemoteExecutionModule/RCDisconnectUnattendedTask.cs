/*
 * Prepares the launch of an unattended disconnect. ParseParameter checks the uninstall choice.
 * DoBeforeLaunch ends the SSH tunnel for a remote VNC target and downloads the needed files.
 * CreateStubConfig then writes a fresh settings file in a folder named by m_uniqueID. The
 * UninstallVnc value accepted during parsing is copied into that file, and the private key removed
 * in KillSshTunnel is found from the task name.
 */
using System;
using System.Collections;
using IO = System.IO;

using Microsoft.Win32;
using System.Diagnostics;

using NLocalMsg =dradaria.agent.framework.util.NLocalMsg; 
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.exception;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule
{
    class RCDisconnectUnattendedTask : RemoteControlTask
    {
        /// <summary>
        /// Set from the UninstallVnc parameter; ParseParameter accepts only AgentUninstall or
        /// DoNotUninstall.
        /// </summary>
        private string m_strUninstallVNC;
        /// <summary>
        /// Holds a string, not a bool; False is also the parse default.
        /// </summary>
        private string m_strUnInstallAgent = "False";

        protected override void ParseParameter(System.Collections.Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);

            ParseParameter(taskParameter, "UninstallVnc", ref m_strUninstallVNC);

            // The comparisons ignore case, so doNotUninstall passes; any other value throws with
            // the value appended, and a null value fails both comparisons too.
            if (string.Compare(m_strUninstallVNC, "AgentUninstall", true) != 0
                    && string.Compare(m_strUninstallVNC, "DoNotUninstall", true) != 0)
            {
                //we only support AgentUninstall,DoNotUninstall right now
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_014", 2)
                        + m_strUninstallVNC);
            }

            ParseParameter(taskParameter, "UnInstallAgent", ref m_strUnInstallAgent,
					"False");

        }

        private Boolean KillSshTunnel(String targetIP)
        {
            Boolean flag = false;

            try
            {
                Process proc = null;
                // With no target address nothing is read from the registry and proc stays null,
                // but the key file is still removed.
                if (!String.IsNullOrEmpty(targetIP))
                {
                    //get the process id
                    RegistryKey retKey = Registry.LocalMachine;
                    String retSubKey = "SOFTWARE\\Branovik Technologies\\Windows Software Probe\\Remote Control" + @"\\" + targetIP;
                    RegistryKey key = retKey.OpenSubKey(retSubKey);
                    if (key != null)
                    {
                        object val = key.GetValue("SshProcessId");
                        // A missing id still lets the subkey be deleted below; only the kill step
                        // is skipped.
                        if (val != null)
                        {
                            int processId = (int)val;
                            try
                            {
                                // get the process by processid
                                proc = System.Diagnostics.Process.GetProcessById(processId);
                            }
                            catch
                            {
                                if (Logger.IsWarnEnabled)
                                {
                                    Logger.Warn("ssh tunnel is ended already");
                                }
                            }
                        }

                        // Deleted whenever the subkey exists, before any kill.
                        retKey.DeleteSubKey(retSubKey);
                    }
                }

                // kill plink.exe process
                if (proc != null)
                {
                    proc.Kill();
                }


                // delete private files
                String userhome = System.Environment.GetEnvironmentVariable("USERPROFILE");
                String tmpdir = System.IO.Path.Combine(userhome, CONFIG_SECTION);
                // The key file is named after the connect task, so a task value DisconnectX maps
                // to PrivateKey.ConnectX.
                String identityFile = tmpdir + "\\PrivateKey." + this.m_strRCTask.Replace("Disconnect", "Connect");


                // delete private key
                try
                {
                    // Delete errors are ignored, and the method still returns true.
                    if (System.IO.File.Exists(identityFile))
                    {
                        System.IO.File.Delete(identityFile);
                    }
                }
                catch
                {
                    // do nothing
                }

                flag = true;
            }
            catch (System.Exception exp)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("KillSshTunnel() failed with exception: " + exp.Message);
                }
            }


            return flag;
        }

        protected override void DoBeforeLaunch()
        {
            //we need this step only for VNC
            if (string.Compare(m_strRCType, RC_TYPE_VNC, true) == 0)
            {
                Boolean isLocalHost = Utility.IsLocalHost(m_targetIPList[0]);
                // A local target has no tunnel to end.
                if ( !isLocalHost )
                {
                    //kill plink.exe process
                    KillSshTunnel(m_targetIPList[0]);
                }
            }

            for (int i = 0; i < m_FileList.Count; i++)
            {
                ExeFile hash = (ExeFile)m_FileList[i];
                // Files whose names contain OpenSsh or VNCSetup are not downloaded; every other
                // file is fetched with its digest.
                if (false == hash.Name.Contains("OpenSsh")
                        && false == hash.Name.Contains("VNCSetup"))
                {
                    DownloadFile(m_downloadURI, hash.Name, hash.Digest);
                }
                else
                {
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.Info("File to be skipped:" + hash.Name);
                    }
                }

            }

            // Runs only after all the downloads above have been attempted.
            base.DoBeforeLaunch();
        }

        // create the remote control conifguration file
        protected override void CreateStubConfig(string strFile)
        {
            // Runs before the file below is deleted and rewritten.
            base.CreateStubConfig(strFile);

            // The folder path is the application base directory joined directly to m_uniqueID,
            // with no separator added here.
            string tempPath = System.AppDomain.CurrentDomain.BaseDirectory + m_uniqueID;
            if (!IO.Directory.Exists(tempPath))
            {
                IO.Directory.CreateDirectory(tempPath);
            }

            string iniFilename = tempPath + "\\" + strFile;
            // Deleting first means no key from an earlier file of the same name survives;
            // File.Delete does not throw when the file is absent.
            IO.File.Delete(iniFilename);

            INIFileHelper ini = new INIFileHelper(iniFilename);
            ini.WriteValue(CONFIG_SECTION, CONFIG_RCVERSION, CONFIG_RCVERVALUE);
            // The task name written here is fixed, whatever m_strRCTask holds.
            ini.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_REMOTECONTROLTASK, "DisconnectUnattended");
            ini.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_REMOTECONTROLTYPE, m_strRCType);
            ini.WriteValue(CONFIG_SECTION, "UninstallVnc", this.m_strUninstallVNC);
            ini.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_SSHSERVERIP, this.m_strSSHServerIP);
            ini.WriteValue(CONFIG_SECTION, "RemoteControlTaskId", m_strTaskId);
            ini.WriteValue(CONFIG_SECTION, "UninstallVnc", this.m_strUninstallVNC);
            ini.WriteValue(CONFIG_SECTION, KEY_UNIQUEID, m_uniqueID);
            // Only one file entry is written, and it always names VNC_EXE.
            ini.WriteValue(CONFIG_SECTION, "FileName1", VNC_EXE);
        }

    }//class
}//namespace
