/*
 * Installs an agent on a remote host over SSH, with subclasses supplying the actual install and
 * uninstall steps. The public Installation first calls UnInstallation on its own session, then
 * opens a second session. It uploads the local package to /tmp under the name held in
 * installationTarGZ, creates /tmp/tmp-nagent and unpacks the archive there. It then hands the tar
 * result to the protected Installation hook and afterwards deletes both the archive and the
 * directory. Both hooks return false here, so log and installationTarGZ must be set by the
 * subclass before either public method runs, and outcome messages are appended to the caller's
 * installStatus list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.ssh;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemediationModule
{
    public class InstallAgentUsingSSH
    {
        protected const string SECRET_VALUE = "*****";
        /// <summary>
        /// Shared logger; the base class never assigns it, so a subclass constructor must set it
        /// before Installation or UnInstallation is called.
        /// </summary>
        protected AgentLog log;
        /// <summary>
        /// File name of the package on the target, used as the upload name /tmp/{name} and again in
        /// the tar and rm commands; set by the subclass.
        /// </summary>
        protected string installationTarGZ;

        /// <summary>
        /// run installation script
        /// </summary>
        public bool Installation(string agentInstallerFilePath, string targetHost, string activationKey, string username, string password, List<string> installStatus)
        {
            // Stays false unless the hook runs and reports success; a failed connection or an
            // exception leaves it false.
            var rVal = false;

            try
            {
                // Removes any existing agent on a separate SSH session first; its return value is
                // ignored, so installation goes ahead whether or not anything was uninstalled.
                UnInstallation(targetHost, username, password, installStatus);

                using (var ssh = new SshClient(username, password, targetHost))
                {
                    var isConnected = ssh.Connect();
                    if (isConnected)
                    {
                        if (log.IsDebugEnabled) { log.DebugFormat("Session id: {0}", ssh.SessionId); }

                        var file = new FileInfo(agentInstallerFilePath);
                        // Uploads under installationTarGZ whatever the local file is called, so
                        // the tar and rm commands below find it by that name.
                        ssh.Upload(file.FullName, "/tmp/" + installationTarGZ);
                        log.InfoFormat("InstallAgentUsingSSH.Installation: put {0} to device as /tmp/{1}", agentInstallerFilePath, installationTarGZ);

                        log.Info("InstallAgentUsingSSH.Installation: Create installation directory");
                        var untarResult = ssh.RunCommand("mkdir /tmp/tmp-nagent");
                        log.Debug("InstallAgentUsingSSH.Installation: mkdir /tmp/tmp-nagent");
                        log.DebugFormat("InstallAgentUsingSSH.Installation Out: {0}", untarResult.Result);
                        log.DebugFormat("InstallAgentUsingSSH.Installation Error: {0}", untarResult.Error);

                        log.Info("InstallAgentUsingSSH.Installation: Unpack installation file");
                        // The -v flag makes tar list every extracted path in its output, and the
                        // hook searches that listing for the folder it expects.
                        var unTarCoomand = string.Format("tar -zxvf /tmp/{0} -C /tmp/tmp-nagent", installationTarGZ);
                        var result = ssh.RunCommand(unTarCoomand);
                        log.DebugFormat("InstallAgentUsingSSH.Installation: tar -zxvf /tmp/{0} -C /tmp/tmp-nagent", installationTarGZ);
                        log.DebugFormat("InstallAgentUsingSSH.Installation Out: {0}", result.Result);
                        log.DebugFormat("InstallAgentUsingSSH.Installation Error: {0}", result.Error);

                        // The hook runs on the live session and its result becomes the method's
                        // result; the cleanup below runs afterwards whatever it returned.
                        rVal = Installation(ssh, result, activationKey, password, installStatus);

                        log.Info("InstallAgentUsingSSH.Installation: Delete temporary files");
                        // delete the tar.gz
                        var cleanupCommand = $"rm -f /tmp/{installationTarGZ}";
                        // Cleanup is reached only when nothing earlier threw; an exception jumps
                        // straight to the catch.
                        var cleanupResult = ssh.RunCommand(cleanupCommand);
                        log.DebugFormat("InstallAgentUsingSSH.Installation: {0}", cleanupCommand);
                        log.DebugFormat("InstallAgentUsingSSH.Installation Out: {0}", cleanupResult.Result);
                        log.DebugFormat("InstallAgentUsingSSH.Installation Error: {0}", cleanupResult.Error);

                        var mvcleanupResult = ssh.RunCommand("rm -fR /tmp/tmp-nagent");
                        log.DebugFormat("InstallMacAgent.Installation: {0}", cleanupCommand);
                        log.DebugFormat("InstallAgentUsingSSH.Installation Out: {0}", mvcleanupResult.Result);
                        log.DebugFormat("InstallAgentUsingSSH.Installation Error: {0}", mvcleanupResult.Error);

                    }

                    // A failed connection is reported as a 210 entry with a localized message, and
                    // rVal stays false.
                    if (!isConnected)
                    {
                        installStatus.Add("210 " + NLocalMsg.Get_Exception_String("AG_ERR_SOLE_003"));
                        if (log.IsErrorEnabled) { log.Error("210 SSH failed to connect"); }
                    }

                    ssh.Disconnect();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including upload or command failures, becomes a 210 entry holding
                // the exception message, while the full exception goes to the log.
                installStatus.Add("210 " + ex.Message);
                log.Error("InstallAgentUsingSSH.Installation: 210 " + ex);
            }
            return rVal;
        }

        /// <summary>
        /// Override point that installs from the unpacked files; tarResult is the tar command whose
        /// output lists the extracted paths. Returns false here.
        /// </summary>
        protected virtual bool Installation(SshClient sshExec, SshCommand tarResult, string activationKey, string password, List<string> installStatus)
        {
            var rVal = false;
            return rVal;
        }

        public bool UnInstallation(string targetHost, string username, string password, List<string> installStatus)
        {
            var rVal = false;
            try
            {
                using (var ssh = new SshClient(username, password, targetHost))
                {
                    var isConnected = ssh.Connect();
                    if (!isConnected)
                    {
                        installStatus.Add("210 " + NLocalMsg.Get_Exception_String("AG_ERR_SOLE_003"));
                        if (log.IsErrorEnabled) { log.Error("210 SSH failed to connect"); }
                        return false;
                    }
                    if (log.IsDebugEnabled) { log.DebugFormat("Session id: {0}", ssh.SessionId); }
                    rVal = UninstallAgent(ssh, password);
                    ssh.Disconnect();
                    // Overwrites UninstallAgent's result, so the method returns true whenever the
                    // connection succeeds and no exception occurs, even if no agent was found.
                    rVal = true;
                }
            }
            catch (Exception ex)
            {
                installStatus.Add("210 " + ex.Message);
                log.Error("InstallMacAgent.UnInstallation: 210 " + ex);
            }
            return rVal;
        }

        /// <summary>
        /// Override point that removes a previous agent over an already open session; returns false
        /// here.
        /// </summary>
        protected virtual bool UninstallAgent(SshClient sshExec, string password)
        {
            var rVal = false;
            return rVal;
        }

        /// <summary>
        /// escape single quotes so the value stays one single-quoted shell word
        /// </summary>
        protected static string EscapeSingleQuotes(string value)
        {
            // Closes the quote, adds an escaped quote and reopens it: ab'c becomes ab'\''c, which
            // the shell reads inside '...' as ab'c. Null comes back as null.
            return value?.Replace("'", "'\\''");
        }

        /// <summary>
        /// remove information entered before separator (|)
        /// result of command execute by SSH, add current user followed by "|" if command require sudo
        /// </summary>
        protected string RemovePassword(IAgentLog logger, string sshResult, char separator)
        {
            try
            {
                if (!string.IsNullOrEmpty(sshResult))
                {
                    // Uses the last separator, so for "user|x|done" the index is 6 and the method
                    // returns "|done", separator included. A separator at position 0 counts as not
                    // found.
                    int index = sshResult.LastIndexOf(separator);
                    if (index > 0)
                    {
                        if (logger != null) { logger.DebugFormat("removing information"); }
                        return sshResult.Substring(index);
                    }
                    if (logger != null) { logger.DebugFormat("[{0}] not found", separator); }
                }
            }
            catch (Exception ex)
            {
                if (logger != null) { logger.ErrorFormat("RemovePassword {0}", ex); }
            }
            // Null, empty or separator-free input is returned unchanged, as is any input whose
            // handling threw.
            return sshResult;
        }
    }
}
