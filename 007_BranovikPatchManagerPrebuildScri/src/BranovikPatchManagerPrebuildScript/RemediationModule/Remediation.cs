using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.module.RemediationModule
{
    /// <summary>
    /// The action (remediation) task module: installs or uninstalls the Linux or Mac agent on a device over SSH.
    /// The install files are taken from the probe cache, downloaded from the server when missing or when their
    /// SHA1 digest differs. The outcome goes back as one activity result for the device.
    /// </summary>
    public class Remediation : NBaseModule
    {
        public enum InstallerType
        {
            Probe,
            LinuxAgent,
            UbuntuAgent,
            MacAgent
        }

        public const string ACTION_INSTALL = "Install";
        public const string ACTION_UNINSTALL = "Uninstall";

        public const string KEY_TARGET_URI = "TargetURI";
        public const string KEY_INSTALLER_TYPE = "InstallerType";
        public const string KEY_FILENAME = "Filename";
        public const string KEY_SHA1_DIGEST = "SHA1Digest";
        public const string KEY_DOWNLOAD_URI = "DownloadURI";
        public const string KEY_USERNAME = "username";
        public const string KEY_PASSWORD = "password";
        public const string KEY_ACTIVATION_KEY = "ActivationKey";
        public const string KEY_INSTALL_SCRIPT_FILENAME = "InstallScriptFilename";
        public const string KEY_INSTALL_SCRIPT_SHA1_DIGEST = "InstallScriptSHA1Digest";

        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(Remediation)));

        public override DTOResponse Execute(DTORequest request)
        {
            Hashtable parameters = request.getTaskParameter();
            string actionType = (string)parameters[Keys.ActionType];
            string targetHost = (string)parameters[KEY_TARGET_URI];
            string username = (string)parameters[KEY_USERNAME];
            string password = (string)parameters[KEY_PASSWORD];
            List<string> installStatus = new List<string>();
            DateTime startTime = DateTime.Now;
            bool success = false;

            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat("Remediation.Execute: task {0} action {1} installer {2} target {3}", request.TaskID, actionType, parameters[KEY_INSTALLER_TYPE], targetHost);
            }

            try
            {
                InstallerType installerType = (InstallerType)Enum.Parse(typeof(InstallerType), (string)parameters[KEY_INSTALLER_TYPE], true);
                if (string.Equals(actionType, ACTION_UNINSTALL, StringComparison.OrdinalIgnoreCase))
                {
                    success = Uninstall(installerType, parameters, targetHost, username, password, installStatus);
                }
                else if (string.Equals(actionType, ACTION_INSTALL, StringComparison.OrdinalIgnoreCase))
                {
                    success = Install(installerType, parameters, targetHost, username, password, installStatus);
                }
                else
                {
                    installStatus.Add("Unknown action type: " + actionType);
                }
            }
            catch (Exception e)
            {
                installStatus.Add(e.Message);
                if (Logger.IsErrorEnabled) { Logger.Error("Remediation.Execute: task " + request.TaskID + " failed", e); }
            }

            string message = string.Join("; ", installStatus.ToArray());
            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat("Remediation.Execute: task {0} {1}: {2}", request.TaskID, success ? "succeeded" : "failed", message);
            }
            return CreateResponse(request.TaskID, targetHost, username, success, message, startTime);
        }

        private bool Install(InstallerType installerType, Hashtable parameters, string targetHost, string username, string password, List<string> installStatus)
        {
            string fileName = (string)parameters[KEY_FILENAME];
            string activationKey = (string)parameters[KEY_ACTIVATION_KEY];
            string installFile = GetInstallFile((string)parameters[KEY_DOWNLOAD_URI], fileName, (string)parameters[KEY_SHA1_DIGEST]);

            switch (installerType)
            {
                case InstallerType.LinuxAgent:
                case InstallerType.UbuntuAgent:
                    return new InstallLinuxAgent(Logger, installerType, fileName).Installation(installFile, targetHost, activationKey, username, password, installStatus);

                case InstallerType.MacAgent:
                    string scriptName = (string)parameters[KEY_INSTALL_SCRIPT_FILENAME];
                    string scriptFile = GetInstallFile((string)parameters[KEY_DOWNLOAD_URI], scriptName, (string)parameters[KEY_INSTALL_SCRIPT_SHA1_DIGEST]);
                    return new InstallMacAgent(Logger, scriptName, fileName).RunInstallaton(installFile, scriptFile, targetHost, activationKey, username, password, installStatus);

                default:
                    installStatus.Add(installerType + " is not installed by this module");
                    return false;
            }
        }

        private bool Uninstall(InstallerType installerType, Hashtable parameters, string targetHost, string username, string password, List<string> installStatus)
        {
            switch (installerType)
            {
                case InstallerType.LinuxAgent:
                case InstallerType.UbuntuAgent:
                    return new InstallLinuxAgent(Logger, installerType, (string)parameters[KEY_FILENAME]).UnInstallation(targetHost, username, password, installStatus);

                case InstallerType.MacAgent:
                    return new InstallMacAgent(Logger, (string)parameters[KEY_INSTALL_SCRIPT_FILENAME], (string)parameters[KEY_FILENAME]).UnInstallation(targetHost, username, password, installStatus);

                default:
                    installStatus.Add(installerType + " is not uninstalled by this module");
                    return false;
            }
        }

        /// <summary>The install file in the probe cache, downloaded from the server unless it is there with the given digest.</summary>
        private static string GetInstallFile(string downloadUri, string fileName, string sha1Digest)
        {
            string localPath = Path.Combine(Utility.GetCacheFolder(), fileName);
            if (File.Exists(localPath) && SHA1Helper.VerifySha1(localPath, sha1Digest, Logger))
            {
                return localPath;
            }

            string remotePath = "/" + (downloadUri ?? string.Empty).Replace('\\', '/').Trim('/') + "/" + fileName;
            FileDownloader.DownloadFromServer(remotePath, localPath);
            if (!SHA1Helper.VerifySha1(localPath, sha1Digest, Logger))
            {
                throw new Exception(NLocalMsg.Get_Exception_String("AG_ERR_REME_012", 2) + localPath);
            }
            return localPath;
        }

        private static DTOResponse CreateResponse(int taskId, string targetHost, string username, bool success, string message, DateTime startTime)
        {
            T_ActivityResult activityResult = new T_ActivityResult();
            activityResult.DeviceURI = targetHost;
            activityResult.Username = username;
            activityResult.Start_time = startTime.ToUniversalTime();
            activityResult.Finish_time = DateTime.Now.ToUniversalTime();
            activityResult.Status = success ? RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS : RemoteExecutionTaskKeys.T_ACTIVITY_FAILED;
            activityResult.Return_code = success ? RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE : RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE;
            activityResult.Message = message;

            T_RemoteExecutionTaskResult result = new T_RemoteExecutionTaskResult();
            result.RemoteExecutionTaskID = taskId;
            result.Status = activityResult.Status;
            result.StatusMessage = message;
            result.DeviceResults = new T_ActivityResult[] { activityResult };
            return new DTOResponse(new T_RemoteExecutionTaskResult[] { result }, taskId);
        }
    }
}
