/*
 * Performs the Linux steps for the SSH installer: the constructor fills the inherited logger and
 * package name and stores the installer type, and the two overrides supply the steps the base
 * class calls. Installation derives the unpacked folder name from the package name and confirms
 * that tar's listing contains it. It then runs install.sh through sudo with the activation key and
 * judges success by a marker string in the output. Uninstallation checks for
 * /home/nagent/uninstall.sh and runs it through sudo when it is present.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using dradaria.agent.framework;
using dradaria.agent.framework.ssh;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemediationModule
{
    internal class InstallLinuxAgent : InstallAgentUsingSSH
    {
        /// <summary>
        /// Chooses which success marker the install output must contain; only UbuntuAgent uses a
        /// different one.
        /// </summary>
        private Remediation.InstallerType installerType;

        public InstallLinuxAgent(AgentLog log, Remediation.InstallerType linuxAgentType, string productFileName)
        {
            this.log = log;
            this.installerType = linuxAgentType;
            this.installationTarGZ = productFileName;
        }

        protected override bool Installation(SshClient sshExec, SshCommand tarResult, string activationKey, string password, List<string> installStatus)
        {
            var rVal = false;
            // Strips the archive suffix, so "nagent-ubuntu16_18_64.tar.gz" gives
            // "nagent-ubuntu16_18_64". If the name lacks ".tar.gz", IndexOf returns -1 and
            // Substring throws, which the base method's catch reports as a 210 error.
            string untarredFolder = installationTarGZ.Substring(0, installationTarGZ.IndexOf(".tar.gz"));
            // This one package unpacks into a differently named folder, so the name is swapped
            // before both the listing check and the cd below use it.
            if (string.Compare(untarredFolder, "nagent-ubuntu16_18_64") == 0)
            {
                log.DebugFormat("InstallLinuxAgent.Installation: current untar folder [{0}] changing for legacy upgrade compatibility", untarredFolder);
                untarredFolder = "nagent-ubuntu16_64"; //Old way of Ubuntu packaging - Ubuntu16 folder
                log.DebugFormat("InstallLinuxAgent.Installation: changed untar folder [{0}]", untarredFolder);
            }
            // Case-insensitive search of tar's verbose listing; if the folder name is absent, the
            // package is reported as bad or missing and nothing is installed.
            if (tarResult.Result.IndexOf(untarredFolder, StringComparison.OrdinalIgnoreCase) != -1)
            {
                var ck = sshExec.IsConnected;
                // If the session has dropped, the method returns false without adding any status
                // entry.
                if (ck)
                {
                    log.Info("InstallLinuxAgent.Installation: Install agent");

                    string linuxIdentifier = "rhel";
                    string linuxIdentifierRegexFormat = linuxIdentifier + "\\d+";
                    Match match = Regex.Match(installationTarGZ, linuxIdentifierRegexFormat);

                    if (match.Success)
                    {
                        // If its older version of nAgent - we know the install script handles
                        // modern versions - convert historical to modern
                        log.DebugFormat("InstallLinuxAgent.Installation: current untar folder [{0}] changing for legacy upgrade compatibility", untarredFolder);
                        // Removes the digits after rhel, e.g. folder "nagent-rhel7_64" becomes
                        // "nagent-rhel_64"; the regex was matched on the package name, which
                        // shares that prefix.
                        untarredFolder = Regex.Replace(untarredFolder, linuxIdentifierRegexFormat, linuxIdentifier);
                        log.DebugFormat("InstallLinuxAgent.Installation: changed untar folder [{0}]", untarredFolder);
                    }
                    else
                    {
                        log.DebugFormat("InstallLinuxAgent.Installation: current untar Ubuntu folder [{0}]", untarredFolder);
                    }

                    // The escaped password is piped into sudo -S as one single-quoted word, while
                    // the activation key is inserted unquoted.
                    string installCommand = string.Format("cd /tmp/tmp-nagent/{0} && echo '{1}' | sudo -S ./install.sh -k {2}", untarredFolder, EscapeSingleQuotes(password), activationKey);
                    SshCommand result = sshExec.CreateCommand(installCommand, false, true);
                    
                    // Gives the install script up to seven minutes.
                    result.CommandTimeout = new TimeSpan(0, 7, 0);
                    result.Execute();
                    string output = result.Result;
                    string error = result.Error;

                    string expectedOutput = "setup script ended";
                    if (installerType == Remediation.InstallerType.UbuntuAgent)
                    {
                        expectedOutput = "nagent started.";
                    }

                    // Empty output is treated as a timeout and reported as a failure; non-empty
                    // output is logged with everything before its last '|' removed.
                    if (!String.IsNullOrEmpty(output))
                    {
                        log.DebugFormat("InstallLinuxAgent.Installation: {0}", RemovePassword(log, output, '|'));
                        // Plain case-sensitive substring check against the marker chosen above.
                        if (output.Contains(expectedOutput))
                        {
                            rVal = true;
                            installStatus.Add("Linux agent. " + NLocalMsg.Get_Exception_String("AG_ERR_REMI_024"));
                            log.Info("InstallMacAgent.Installation: Linux agent installed");
                        }
                        else
                        {
                            installStatus.Add("Linux agent. " + NLocalMsg.Get_Exception_String("AG_ERR_REME_021"));
                            log.Error("InstallMacAgent.Installation: Linux agent installation failed. Status unknown");
                        }
                    }
                    else
                    {
                        installStatus.Add("Linux agent. " + NLocalMsg.Get_Exception_String("AG_ERR_REME_021"));
                        log.DebugFormat("InstallLinuxAgent.Installation: timeout");
                    }
                }
            }
            else
            {
                if (log.IsErrorEnabled) { log.ErrorFormat("Bad or missing Install Package. {0}", installerType.ToString()); }
                installStatus.Add("Linux agent. " + NLocalMsg.Get_Exception_String("AG_ERR_REME_023"));
            }
            return rVal;
        }

        protected override bool UninstallAgent(SshClient sshExec, string password)
        {
            var rVal = false;
            // Fixed location of the uninstaller on the target.
            rVal = UninstallAgent(sshExec, password, "/home/nagent/uninstall.sh");
            return rVal;
        }
        protected bool UninstallAgent(SshClient sshExec, string password, string unstallerScript)
        {
            var rVal = false;
            string testAgent = string.Format(" ls {0}", unstallerScript);
            SshCommand result = sshExec.RunCommand(testAgent);
            log.DebugFormat("InstallLinuxAgent.UninstallAgent: ls {0}", unstallerScript);
            log.DebugFormat("InstallLinuxAgent.UninstallAgent Out: {0}", result.Result);
            log.DebugFormat("InstallLinuxAgent.UninstallAgent Error: {0}", result.Error);
            var ck = sshExec.IsConnected;
            // ls echoes the path back when the file exists, so success needs both a live session
            // and "uninstall.sh" in that output, matched case-insensitively.
            if (ck && result.Result.IndexOf("uninstall.sh", StringComparison.OrdinalIgnoreCase) != -1)
            {
                log.Info("InstallLinuxAgent.UninstallAgent: Previous version of agent found, try to uninstall");

                // Passes y as the script's argument and pipes the escaped password into sudo.
                string uninstallCommand = string.Format("echo '{0}' | sudo -S {1} y", EscapeSingleQuotes(password), unstallerScript);
                SshCommand result2 = sshExec.RunCommand(uninstallCommand, false, true);
                log.DebugFormat("InstallLinuxAgent.UninstallAgent: {0}", RemovePassword(log, result2.Result, '|'));
                log.DebugFormat("InstallLinuxAgent.UninstallAgent Error: {0}", result2.Error);

                string expectedOutput = "Finished agent uninstall";
                // Needs the exact case-sensitive marker; a missing or different output leaves
                // false, which the base UnInstallation does not act on.
                if (!String.IsNullOrEmpty(result2.Result) &&
                    result2.Result.Contains(expectedOutput))
                {
                    rVal = true;
                }
                else
                {
                    log.DebugFormat("InstallLinuxAgent.UninstallAgent: timeout or expected output not found");
                }
            }
            return rVal;
        }

    }
}
