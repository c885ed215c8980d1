/*
 * Installs an agent on a macOS host over SSH from an install script and a DMG, independent of the
 * SSH base class but with copies of its quoting and log-trimming helpers. RunInstallaton connects
 * once, removes any previous agent and uploads both files to /tmp. It gathers them in
 * /tmp/tmp-nagent, unpacking the script first when it arrives as a tar.gz, makes the script
 * executable, runs it through sudo and finally deletes the directory. Uninstallation tries the
 * current uninstall tool and then three older install locations in turn, stopping at the first
 * that succeeds. The constructor's script and DMG names must match the files passed to
 * RunInstallaton, since later commands refer to them by those names.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.ssh;
using dradaria.agent.framework.util;
using System;
using System.Collections.Generic;
using System.IO;

namespace dradaria.agent.module.RemediationModule
{
    internal class InstallMacAgent
    {
        /// <summary>
        /// Written in place of the password when the uninstall command is logged.
        /// </summary>
        private const string SECRET_VALUE = "*****";
        /// <summary>
        /// Working directory under /tmp on the target that receives the script and DMG; it is
        /// deleted when installation ends.
        /// </summary>
        private const string UNPACKED_DIR_NAME = "tmp-nagent";
        private AgentLog _log;
        /// <summary>
        /// Name of the script as seen in /tmp on the target; RunInstallaton changes it to
        /// "dmg-install.sh" after unpacking the tar.gz form, so later calls on the same instance
        /// see the unpacked name.
        /// </summary>
        private string _installationScript;
        /// <summary>
        /// Name of the DMG in /tmp on the target, used by the move and as the installer's last
        /// argument.
        /// </summary>
        private string _installerDMG;
        private string _password;

        public InstallMacAgent(AgentLog logger, string installationScript, string installerDMG)
        {
            _log = logger;
            _installationScript = installationScript;
            _installerDMG = installerDMG;
        }

        /// <summary>
        /// run installation script
        /// </summary>
        public bool RunInstallaton(string probeCacheDMGFile, string installScriptPathInProbeCache, string targetHost, string activationKey, string username, string password, List<string> installStatus)
        {
            // Stays false when the connection fails; otherwise ends up holding the install
            // script's outcome.
            bool rVal = false;
            try
            {
                using (SshClient ssh = new SshClient(username, password, targetHost))
                {
                    bool isConnected = ssh.Connect();
                    if (!isConnected)
                    {
                        _log.Error("InstallMacAgent.RunInstallaton: Failed to connect to the target host.");
                        installStatus.Add("210 " + NLocalMsg.Get_Exception_String("AG_ERR_REME_022"));
                        // Returning inside the using block still disposes the client.
                        return false;
                    }
                    if (_log.IsDebugEnabled) { _log.DebugFormat("Session id: {0}", ssh.SessionId); }
                    // The uninstall result is later overwritten by the install result, so a failed
                    // or empty uninstall does not stop installation.
                    rVal = UninstallAgent(ssh, password);

                    _log.DebugFormat("InstallMacAgent.RunInstallaton: put {0} to device as /tmp/{1}", installScriptPathInProbeCache, _installationScript);

                    FileInfo file = new FileInfo(installScriptPathInProbeCache);
                    // Uploaded under its local file name, while the later mv and chmod use
                    // _installationScript, so the two names must agree.
                    ssh.Upload(file.FullName, "/tmp/" + file.Name);

                    _log.DebugFormat("InstallMacAgent.RunInstallaton: put {0} to device as /tmp/{1}", probeCacheDMGFile, _installerDMG);

                    FileInfo dmgFile = new FileInfo(probeCacheDMGFile);
                    // The DMG also keeps its local name; RunMacAgentInstallScript later moves it
                    // by _installerDMG.
                    ssh.Upload(dmgFile.FullName, "/tmp/" + dmgFile.Name);

                    string untarCommand = $"mkdir /tmp/{UNPACKED_DIR_NAME}";
                    SshCommand untarResult;
                    _log.DebugFormat("InstallMacAgent.RunInstallaton: {0}", untarCommand);
                    untarResult = ssh.RunCommand(untarCommand);
                    _log.DebugFormat("InstallMacAgent.RunInstallaton Out: {0}", untarResult.Result);
                    _log.DebugFormat("InstallMacAgent.RunInstallaton Error: {0}", untarResult.Error);

                    // Only this exact archive name triggers unpacking; any other name is treated
                    // as a plain script.
                    if (_installationScript == "dmg-install.sh.tar.gz")
                    {
                        _log.Info("InstallAgentUsingSSH.Installation: Unpack installation file");
                        string unTarCoomand = $"tar -zxvf /tmp/{_installationScript} -C /tmp/{UNPACKED_DIR_NAME}";
                        untarResult = ssh.RunCommand(unTarCoomand);
                        _log.DebugFormat("InstallAgentUsingSSH.Installation: tar -zxvf /tmp/{0} -C /tmp/{1}", _installationScript, UNPACKED_DIR_NAME);
                        _log.DebugFormat("InstallAgentUsingSSH.Installation Out: {0}", untarResult.Result);
                        _log.DebugFormat("InstallAgentUsingSSH.Installation Error: {0}", untarResult.Error);
                        // From here on the script taken from the archive is used, and the name
                        // also selects the -T mode in RunMacAgentInstallScript.
                        _installationScript = "dmg-install.sh";
                    }

                    // Moves the script into the working directory so chmod and sudo can use a
                    // fixed path.
                    string mvCommand = $"mv /tmp/{_installationScript} /tmp/{UNPACKED_DIR_NAME}/";
                    _log.DebugFormat("InstallMacAgent.RunInstallaton: {0}", mvCommand);

                    SshCommand mvResult = ssh.RunCommand(mvCommand);
                    _log.DebugFormat("Move  file to /tmp/{0}: {1}", UNPACKED_DIR_NAME, mvResult.Result);
                    _log.DebugFormat("InstallMacAgent.RunMacAgentInstallScript Error: " + mvResult.Error);

                    string chmodCommand = $"chmod +x /tmp/{UNPACKED_DIR_NAME}/{_installationScript}";
                    _log.DebugFormat("InstallMacAgent.RunInstallaton: execute {0}", chmodCommand);
                    SshCommand chmodResult = ssh.RunCommand(chmodCommand);
                    _log.DebugFormat("InstallMacAgent.RunInstallaton Out: {0}", chmodResult);
                    _log.DebugFormat("InstallMacAgent.RunInstallaton Error: {0}", chmodResult);

                    // True only when the install script exits with status 0; the cleanup below
                    // runs whatever the result.
                    rVal = RunMacAgentInstallScript(ssh, activationKey, password, _installationScript, installStatus);

                    // Deletes the working directory, which by now also holds the DMG.
                    string cleanupCommand = $"rm -fR /tmp/{UNPACKED_DIR_NAME}";
                    SshCommand cleanupResult = ssh.RunCommand(cleanupCommand);
                    _log.DebugFormat("InstallMacAgent.RunMacAgentInstallScript: {0}", cleanupCommand);
                    _log.DebugFormat("InstallMacAgent.RunInstallaton Out: {0}", cleanupResult.Result);
                    _log.DebugFormat("InstallMacAgent.RunInstallaton Error: {0}", cleanupResult.Error);

                    ssh.Disconnect();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from connecting, uploading or running commands become a 210 entry
                // holding the exception message.
                installStatus.Add("210 " + ex.Message);
                _log.Error("InstallMacAgent.RunInstallaton: 210 " + ex);
            }
            return rVal;
        }

        private bool RunMacAgentInstallScript(SshClient sshExec, string activationKey, string password, string installationScript, List<string> installStatus)
        {
            bool result = false;
            // Moves the DMG next to the script, so both the script and its DMG argument live under
            // /tmp/tmp-nagent.
            string mvCommand = $"mv /tmp/{_installerDMG} /tmp/{UNPACKED_DIR_NAME}/";
            SshCommand mvResult = sshExec.RunCommand(mvCommand);
            _log.DebugFormat("InstallMacAgent.RunMacAgentInstallScript Error: {0}", mvResult.Error);
            _log.Info("InstallMacAgent.RunMacAgentInstallScript: Install agent");

            // The unpacked dmg-install.sh gets -T and any other script name gets -I; either flag
            // is followed by the DMG path.
            string installVersion = (installationScript == "dmg-install.sh") ? "-T" : "-I";
            // With script "dmg-install.sh", key K and DMG "a.dmg" this yields: echo '<escaped
            // password>' | sudo -S /tmp/tmp-nagent/dmg-install.sh -k K -T /tmp/tmp-nagent/a.dmg.
            // The activation key is inserted unquoted.
            string installerTool = $"echo '{EscapeSingleQuotes(password)}' | sudo -S /tmp/{UNPACKED_DIR_NAME}/{installationScript} -k {activationKey} {installVersion} /tmp/{UNPACKED_DIR_NAME}/{_installerDMG}";

            SshCommand installAgentResult = sshExec.RunCommand(installerTool, false, true);
            // Success is judged by exit status alone, not by output text as InstallLinuxAgent
            // does.
            if (installAgentResult.ExitStatus == 0)
            {
                result = true;
                installStatus.Add("Mac agent. " + NLocalMsg.Get_Exception_String("AG_ERR_REMI_024"));
                _log.Info("InstallMacAgent.RunMacAgentInstallScript: Mac agent installed");
            }
            else
            {
                _log.Error("InstallMacAgent.RunMacAgentInstallScript: Mac agent installation failed");
                // Output and error are logged only on failure, each trimmed to its last '|'
                // onward.
                _log.DebugFormat("InstallMacAgent.RunMacAgentInstallScript Out: {0}", RemovePassword(_log, installAgentResult.Result, '|'));
                _log.DebugFormat("InstallMacAgent.RunMacAgentInstallScript Error: {0}", RemovePassword(_log, installAgentResult.Error, '|'));
                installStatus.Add("Mac agent. " + NLocalMsg.Get_Exception_String("AG_ERR_REME_022"));
            }
            return result;
        }

        /// <summary>
        /// Same connect, uninstall, disconnect sequence as the base class; it returns true once
        /// connected without an exception, whether or not any agent was removed.
        /// </summary>
        public bool UnInstallation(string targetHost, string username, string password, List<string> installStatus)
        {
            bool rVal = false;
            try
            {
                using (SshClient ssh = new SshClient(username, password, targetHost))
                {
                    bool isConnected = ssh.Connect();
                    if (!isConnected)
                    {
                        _log.Error("InstallMacAgent.RunInstallaton: Failed to connect to the target host.");
                        installStatus.Add("210 " + NLocalMsg.Get_Exception_String("AG_ERR_REME_022"));
                        return false;
                    }
                    if (_log.IsDebugEnabled) { _log.DebugFormat("Session id: {0}", ssh.SessionId); }
                    rVal = UninstallAgent(ssh, password);
                    ssh.Disconnect();
                    rVal = true;
                }
            }
            catch (Exception ex)
            {
                installStatus.Add("210 " + ex.Message);
                _log.Error("InstallMacAgent.RunInstallaton: 210 " + ex);
            }
            return rVal;
        }

        /// <summary>
        /// Tries each uninstaller in order and stops at the first success: the current
        /// uninstall.tool first, then the uninstall-nagent script in three older directories.
        /// </summary>
        private bool UninstallAgent(SshClient sshExec, string password)
        {
            _password = password;
            bool rVal = false;
            rVal = UninstallNewMacAgent(sshExec, password);
            if (!rVal)
            {
                rVal = UninstallAgent(sshExec, password, "/Applications/N-agent/usr/sbin/");
            }
            if (!rVal)
            {
                rVal = UninstallAgent(sshExec, password, "/Applications/N-agent.app/Contents/Daemon/usr/sbin/");
            }
            if (!rVal)
            {
                rVal = UninstallAgent(sshExec, password, "/Applications/Mac_Agent.app/Contents/Daemon/usr/sbin/");
            }
            return rVal;
        }

        private bool UninstallNewMacAgent(SshClient sshExec, string password)
        {
            _log.Debug("InstallMacAgent.UninstallNewMacAgent: Start");
            bool rVal = false;
            // The tool path contains a space, so it is single-quoted; the escaped password is
            // piped to sudo -S and y is passed to the tool.
            string sudoCommand = string.Format("echo '{0}' | sudo -S '/Library/N-central Agent/uninstall.tool' y", EscapeSingleQuotes(password));
            SshCommand uninstalResult = sshExec.RunCommand(sudoCommand, false, true);
            // Logs the command with SECRET_VALUE instead of the password.
            _log.DebugFormat("InstallMacAgent.UninstallAgent: echo '{0}' | sudo -S '/Library/N-central Agent/uninstall.tool' y", SECRET_VALUE);
            _log.DebugFormat("InstallMacAgent.UninstallNewMacAgent ExitStatus: {0}", uninstalResult.ExitStatus);
            _log.DebugFormat("InstallMacAgent.UninstallNewMacAgent Error: {0}", RemovePassword(_log, uninstalResult.Error, '|'));
            _log.DebugFormat("InstallMacAgent.UninstallNewMacAgent: End. uninstalResult.ExitStatus: {0}", uninstalResult.ExitStatus);

            // Any nonzero exit status sends UninstallAgent on to the older locations.
            rVal = (uninstalResult.ExitStatus == 0);

            return rVal;
        }
        /// <summary>
        /// agentDir must end with '/', because the script path is built by appending
        /// "uninstall-nagent": "/Applications/N-agent/usr/sbin/" gives
        /// "/Applications/N-agent/usr/sbin/uninstall-nagent".
        /// </summary>
        private bool UninstallAgent(SshClient sshExec, string password, string agentDir)
        {
            bool rVal = false;
            string testAgent = string.Format(" ls {0}", agentDir);
            SshCommand result = sshExec.RunCommand(testAgent);
            _log.DebugFormat("InstallMacAgent.UninstallAgent: ls {0}", agentDir);
            _log.DebugFormat("InstallMacAgent.UninstallAgent Out: {0}", result.Result);
            _log.DebugFormat("InstallMacAgent.UninstallAgent Error: {0}", result.Error);
            bool ck = sshExec.IsConnected;
            // The directory listing must show uninstall-nagent, matched case-insensitively, and
            // the session must still be live; otherwise this location is skipped and false is
            // returned.
            if (ck && result.Result.IndexOf("uninstall-nagent", StringComparison.OrdinalIgnoreCase) != -1)
            {
                _log.Info("InstallMacAgent.UninstallAgent: Previous version of agent found, try to uninstall");
                sshExec.RunCommand("echo 'Start uninstall-nagent y'", false, true);
                string uninstallToolCommand = string.Format("echo '{0}' | sudo -S {1}uninstall-nagent y", EscapeSingleQuotes(password), agentDir);
                SshCommand result2 = sshExec.RunCommand(uninstallToolCommand, false, true);
                _log.DebugFormat("InstallMacAgent.UninstallAgent: sudo -S {0}uninstall-nagent y", agentDir);
                _log.DebugFormat("InstallMacAgent.UninstallAgent Out: {0}", RemovePassword(_log, result2.Result, '|'));
                _log.DebugFormat("InstallMacAgent.UninstallAgent Error: {0}", RemovePassword(_log, result2.Result, '|'));
                // Success is the case-insensitive text "Uninstall complete." in standard output.
                if (result2.Result.IndexOf("Uninstall complete.", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    rVal = true;
                }
            }
            return rVal;
        }

        /// <summary>
        /// escape single quotes so the value stays one single-quoted shell word
        /// </summary>
        private static string EscapeSingleQuotes(string value)
        {
            // Same quoting rule as the base class: each ' becomes '\'' so the password stays one
            // quoted shell word.
            return value?.Replace("'", "'\\''");
        }

        /// <summary>
        /// remove information entered before separator (|)
        /// result of command execute by SSH, add current user followed by "|" if command require sudo
        /// </summary>
        private string RemovePassword(IAgentLog logger, string sshResult, char separator)
        {
            try
            {
                if (!string.IsNullOrEmpty(sshResult))
                {
                    // For "pw|ok" the index is 2 and the result is "|ok"; an index of 0 or no
                    // separator leaves the input as it is.
                    int index = sshResult.LastIndexOf(separator);
                    if (index > 0)
                    {
                        if (logger != null) { logger.DebugFormat("removing information"); }
                        return sshResult.Substring(index);
                    }
                    else
                    {
                        if (logger != null) { logger.DebugFormat("[{0}] not found", separator); }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null) { logger.ErrorFormat("RemovePassword {0}", ex); }
            }
            return sshResult;
        }
    }
}
