/*
 * Installs, upgrades or uninstalls the local RSM remote-control service as one agent task. Execute
 * runs ParseParameter, which fills rsmConfig, picks the action and finds the DARM.msi and
 * DARMConfig.exe entries in the Files list. Launch then downloads those files, compares the
 * installed version with the requested one and calls RSMInterface or NRMInterface. After a
 * successful install or upgrade, ApplyRSMConfiguration pushes rsmConfig to the service and
 * restarts it. Each outcome is recorded through CreateActivityResultData, with 0 for success and 1
 * for failure, and GenerateTaskResult builds the returned result from those records.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework;
using RemoteControl;

namespace dradaria.agent.module.RemoteExecutionModule.LocalRC
{
    /// <summary>
    /// The fields are set only by ParseParameter and read afterwards by Launch and
    /// ApplyRSMConfiguration, so an instance carries the state of one task run.
    /// </summary>
    class LocalRSMInstallationTask : LocalRCTask
    {
        #region Private Instance Variables

        private string remoteExecutionDownloadServerPath;
        private string taskParameter_Action;
        private string taskParameter_RSMVersion;

        private ExeFile darmMSI;
        private ExeFile darmConfig;

        /// <summary>
        /// Maps each RSM option to the string handed to the service: boolean options hold "1" or
        /// "0", and text options hold the task value as given. Dictionary.Add throws on a repeated
        /// key, so each option can be added only once per instance.
        /// </summary>
        private Dictionary<RemoteControl.RSMConfigOptions, string> rsmConfig = new Dictionary<RemoteControl.RSMConfigOptions, string>();

        /// <summary>
        /// The requested action defaults to Install, the first member, unless ParseParameter sees
        /// UnInstScriptLogic.
        /// </summary>
        private enum RequestedAction
        {
            Install,
            UnInstall
        }

        /// <summary>
        /// This is the outcome of the install branch of Launch; any value other than Failed lets
        /// the configuration step and the maintenance-service check run.
        /// </summary>
        private enum InstallActionTaken
        {
            Failed,
            InstalledFreshNothingInstalledBefore,
            AlreadyInstalled,
            Upgraded,
        }

        private RequestedAction requestedAction;
        #endregion

        /// <summary>
        /// The order matters: ParseParameter must run first because Launch reads the files, version
        /// and action it sets. If Launch throws, the exception leaves this method and no task
        /// result is generated.
        /// </summary>
        public override T_RemoteExecutionTaskResult Execute(System.Collections.Hashtable taskParameter)
        {
            if (Logger.IsInfoEnabled) Logger.Info("Execute - begin");
            try
            {
                ParseParameter(taskParameter);
                DoBeforeLaunch();
                Launch();
                return GenerateTaskResult();
            }
            finally
            {
                if (Logger.IsInfoEnabled) Logger.Info("Execute - end");
            }
        }

        /// <summary>
        /// This method is left empty, so Execute goes straight from parsing to Launch.
        /// </summary>
        protected override void DoBeforeLaunch()
        {

        }

        protected override void Launch()
        {
            try
            {
                if (Logger.IsInfoEnabled) Logger.Info("Launch - begin");

                // The MSI is fetched for both actions, but the config tool is fetched only for
                // installs, which matches the checks at the end of ParseParameter.
                DownloadFile(remoteExecutionDownloadServerPath, darmMSI.Name, darmMSI.Digest);
                if (requestedAction == RequestedAction.Install)
                {
                    DownloadFile(remoteExecutionDownloadServerPath, darmConfig.Name, darmConfig.Digest);
                }


                // The Version constructor throws on a null or malformed string; the catch below
                // logs that exception and rethrows it. For example, "12.1" parses as major 12,
                // minor 1.
                Version targetVersion = new Version(taskParameter_RSMVersion);

                // The cached RSM instance reports the installed version. If both this call and the
                // NRM lookup give null, RSM is treated as not installed.
                Version instVersion = RSMInterface.InstanceUsingCacheDirectory.GetVersion();
                //May return null if installed version of RSM is 1.x
                if (instVersion == null )
                {
                    instVersion = RCUtil.GetNRMVersion();
                }

                string msg = null;
                bool state = false;

                if (requestedAction == RequestedAction.Install)
                {
                    // This stays Failed unless an install call succeeds or the versions already
                    // match.
                    InstallActionTaken actionTaken = InstallActionTaken.Failed;

                    // There are three cases. With no version found, a fresh install is done. An
                    // equal version skips installing. Any other version, older or newer, is
                    // upgraded by installing the target. Version.Equals compares all four
                    // components, so 12.1 and 12.1.0 count as different and take the upgrade path.
                    if (instVersion == null)
                    {
                        //Not currently installed, just install the requested version
                        if (Logger.IsInfoEnabled) Logger.InfoFormat("Installing RSM version {0}.", targetVersion);

                        if (RSMInterface.InstanceUsingCacheDirectory.Install(targetVersion, out msg))
                        {
                            if (Logger.IsInfoEnabled) Logger.Info("RSM Installed OK.");
                            actionTaken = InstallActionTaken.InstalledFreshNothingInstalledBefore;
                        }
                        else
                        {
                            if (Logger.IsInfoEnabled) Logger.Info("RSM Install Failed.");

                            // A failed install leaves actionTaken at Failed, so the configuration
                            // and service steps below are skipped.
                            CreateActivityResultData("localhost", 1, "RSM Install failed.");
                        }

                    }
                    else if (instVersion.Equals(targetVersion))
                    {
                        //Requested version is already installed.
                        actionTaken = InstallActionTaken.AlreadyInstalled;
                        if (Logger.IsInfoEnabled) Logger.InfoFormat("RSM already installed at version: {0}", instVersion);
                    }
                    else
                    {
                        //Different version is already installed hence upgrade -> no need to worry if its new or old.
                        if (Logger.IsInfoEnabled) Logger.InfoFormat("Old version of RSM ({0}) detected - need to upgrade.", instVersion);

                        //Several different upgrade scenarios that now need to take place.
                        //IRQ196130: Upgrade from 1.5 to later older 1.5 (1230) fails to arm FW rule. (also happens to be latest version these days).
                        if (instVersion.Equals(new Version("1.5")))
                        {
                            // Only an installed version equal to exactly 1.5 (two components) is
                            // uninstalled first. A failed uninstall is only logged, and the
                            // install still goes ahead.
                            if (RSMInterface.InstanceUsingCacheDirectory.UnInstall(instVersion, out msg))
                            {
                                if (Logger.IsWarnEnabled) Logger.WarnFormat("Previous version of RSM ({0}) uninstalled.", instVersion);
                            }
                            else
                            {
                                if (Logger.IsWarnEnabled) Logger.WarnFormat("Uninstall of previous RSM Version ({0}) failed.", instVersion);
                                if (Logger.IsWarnEnabled) Logger.WarnFormat("Going to attempt install of the new version anyway.");
                            }
                        }

                        if (Logger.IsInfoEnabled) Logger.InfoFormat("Installing RSM version {0}.", targetVersion);

                        // For every other installed version, the target is installed directly
                        // without a prior uninstall.
                        if (RSMInterface.InstanceUsingCacheDirectory.Install(targetVersion, out msg))
                        {
                            if (Logger.IsInfoEnabled) Logger.Info("RSM Upgraded OK.");
                            actionTaken = InstallActionTaken.Upgraded;
                        }
                        else
                        {
                            if (Logger.IsInfoEnabled) Logger.Info("RSM Upgrade Failed.");

                            CreateActivityResultData("localhost", 1, "RSM Upgrade failed.");
                        }
                    }

                    // The configuration is also applied when the version already matched, so
                    // rerunning the task updates settings without reinstalling.
                    if (actionTaken != InstallActionTaken.Failed)
                    { // Always apply our config settings if successful.

                        // Applies the new configuration to the RSM instance
                        state = ApplyRSMConfiguration();

                        if (state)
                        {
                            if (Logger.IsInfoEnabled) Logger.Info("RSM Configuration applied OK.");

                            if (actionTaken == InstallActionTaken.AlreadyInstalled)
                            {
                                // The message uses targetVersion, which equals the installed
                                // version in this case.
                                CreateActivityResultData("localhost", 0, String.Format("RSM already installed at version {0}.  Config updated.", targetVersion));
                            }
                            else if (actionTaken == InstallActionTaken.Upgraded)
                            {
                                CreateActivityResultData("localhost", 0, "RSM Upgraded OK.");
                            }
                            else
                            {
                                CreateActivityResultData("localhost", 0, "RSM Installed OK.");
                            }

                        }
                        else
                        {
                            // Log an error here - we have installed RSM OK, but failed to apply our config settings
                            CreateActivityResultData("localhost", 1, "RSM Installed OK but configuration failed.");

                        }

                        // This check runs whatever ApplyRSMConfiguration returned. Any exception
                        // from the status query or the start is swallowed and logged only at debug
                        // level, so it never changes the recorded result.
                        try
                        {
                            //Here can be misstake - RSMInterface.W32.RSMProcedureCollection.W32_GetServiceStatus return 0xc000003a Path not found
                            if (!RSMInterface.InstanceUsingCacheDirectory.IsServiceRunning(RSMInterface.RSMService.Maintenance))
                            {
                                if (Logger.IsWarnEnabled) Logger.Warn("Restarting RSM Maintenance service.");
                                RSMInterface.InstanceUsingCacheDirectory.StartService(RSMInterface.RSMService.Maintenance);
                            }
                        }
                        catch (Exception)
                        {
                            if (Logger.IsDebugEnabled) Logger.Debug("Failed starting the RSM maintenance service.");
                        }
                    }
                }
                else
                {
                    //Uninstall requested.
                    if (instVersion == null)
                    {
                        // Finding nothing to remove counts as success, with status 0.
                        CreateActivityResultData("localhost", 0, "RSM already uninstalled.");
                    }
                    else
                    {
                        // Versions with major 10 or above are removed through RSMInterface. Lower
                        // versions, such as 1.5 or 9.0, go through NRMInterface, which is built
                        // with the RSM installer path.
                        bool result = false;
                        //IRQ 00311246 patch - each RSM version has it's own UnInstall implementation
                        if (instVersion.Major >= 10)
                        {
                            result = RSMInterface.InstanceUsingCacheDirectory.UnInstall(instVersion, out msg);
                        }
                        else
                        {
                            result = (new RemoteControl.NRMInterface(RSMInterface.InstanceUsingCacheDirectory.RSMInstallerPath)).UnInstallNRM(out msg);
                        }
                        if (result)
                        {
                            if (Logger.IsInfoEnabled) Logger.Info("RSM Uninstalled OK.");

                            CreateActivityResultData("localhost", 0, "RSM Uninstalled OK.");
                        }
                        else
                        {
                            if (Logger.IsInfoEnabled) Logger.Info("RSM Uninstall Failed.");

                            CreateActivityResultData("localhost", 1, "RSM Uninstall failed.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown with its original stack, so Execute skips
                // GenerateTaskResult.
                if (Logger.IsErrorEnabled) Logger.Error("Exception caught in Launch:", ex);
                throw;
            }
            finally
            {
                if (Logger.IsInfoEnabled) Logger.Info("Launch - end");
            }
        }


        /// <summary>
        /// Returns true only when both configuration calls report success and the main service
        /// restart completes without throwing. Any failure is logged as a warning and turned into
        /// false rather than an exception. The outer try only ensures the end log line is written.
        /// </summary>
        private bool ApplyRSMConfiguration()
        {

            try
            {
                bool success = false;
                try
                {
                    if (Logger.IsInfoEnabled) Logger.Info("ApplyRSMConfiguration - begin");

                    // Configure the RSM service settings
                    bool boolResult;

                    // This sends every option collected by ParseParameter, and the dictionary is
                    // passed even when the task carried no RSM settings.
                    boolResult = RSMInterface.InstanceUsingCacheDirectory.SetConfiguration(rsmConfig);
                    if (!boolResult)
                    {
                        throw new Exception("Error setting RSM Configuration");
                    }

                    // Configure the RSM service special settings
                    boolResult = RSMInterface.InstanceUsingCacheDirectory.SetSpecialConfiguration("/hash /acceptunsecured 1 /ALLOWLOOPBACK 1 /DISABLEHOSTMONITOR 0"); //SMBSPEC
                    if (!boolResult)
                    {
                        throw new Exception("Error setting RSM Special Configuration");
                    }

                    // Restart the service
                    if (Logger.IsWarnEnabled) Logger.Warn("Restarting the main RSM service to apply config changes.");
                    // The restart comes last so that it follows both configuration calls.
                    RSMInterface.InstanceUsingCacheDirectory.ReStartService(RSMInterface.RSMService.Main);

                    success = true;
                }
                catch (Exception ex)
                {
                    if (Logger.IsWarnEnabled) Logger.Warn("ApplyRSMConfiguration - Exception caught:", ex);

                }

                return success;
            }
            finally
            {
                if (Logger.IsInfoEnabled) Logger.Info("ApplyRSMConfiguration - end");
            }

        }


        /// <summary>
        /// Base parsing runs first, then the RSM options, action, version, server path and files
        /// are read. A missing option key simply leaves that option out of rsmConfig.
        /// </summary>
        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);

            //RSM_DisplayTrayIcon
            ParseRSMParameter(taskParameter, "RSM_DisplayTrayIcon", RSMConfigOptions.EnableSysTray);

            //RSM_DisableWallpaper
            ParseRSMParameter(taskParameter, "RSM_DisableWallpaper", RSMConfigOptions.DisableWallpaper);

            //RSM_AskPermissionFromUser
            ParseRSMParameter(taskParameter, "RSM_AskPermissionFromUser", RSMConfigOptions.AskForPermission);

            //RSM_AllowRCAfterWarningTimeout
            ParseRSMParameter(taskParameter, "RSM_AllowRCAfterWarningTimeout", RSMConfigOptions.AskForPermissionDefault);

            //RSM_DisplayNotification
            ParseRSMParameter(taskParameter, "RSM_DisplayNotification", RSMConfigOptions.EnableUserNotification);

            //RSM_DoNotAskPermission
            ParseRSMParameter(taskParameter, "RSM_DoNotAskPermission", RSMConfigOptions.FullCtrlBypassUsrPerm);

            //RSM_WarningText
            if (taskParameter.ContainsKey("RSM_WarningText"))
            {
                // Text values are stored through ToString without any check, so a key that is
                // present with a null value throws here.
                rsmConfig.Add(RSMConfigOptions.PermissionText, taskParameter["RSM_WarningText"].ToString());
            }

            //RSM_WarningDuration
            if (taskParameter.ContainsKey("RSM_WarningDuration"))
            {
                rsmConfig.Add(RSMConfigOptions.PermissionTimeout, taskParameter["RSM_WarningDuration"].ToString());
            }

            //RSM_TargetPort
            if (taskParameter.ContainsKey("RSM_TargetPort"))
            {
                rsmConfig.Add(RSMConfigOptions.Port, taskParameter["RSM_TargetPort"].ToString());
            }

            // Only "UnInstScriptLogic", in any letter case, selects uninstall; every other value
            // keeps the default Install.
            ParseParameter(taskParameter, "RemoteControlTask", ref taskParameter_Action);
            if (taskParameter_Action.Equals("UnInstScriptLogic", StringComparison.OrdinalIgnoreCase))
            {
                requestedAction = RequestedAction.UnInstall;
            }

            ParseParameter(taskParameter, "RemoteControlVersion", ref taskParameter_RSMVersion);

            ParseParameter(taskParameter, KEY_SERVERPATH, ref remoteExecutionDownloadServerPath);

            // The cast throws InvalidCastException if the entry is not an ArrayList.
            // ToArray(typeof(ExeFile)) likewise throws if any element is not an ExeFile.
            ArrayList filesParam = (ArrayList)taskParameter["Files"];

            if (filesParam == null)
            {
                throw new MissingParameterException("Missing parameter: Files");
            }

            ExeFile[] files = (ExeFile[])filesParam.ToArray(typeof(ExeFile));
            // Names are matched exactly and case-sensitively. Other files are ignored, and if a
            // name appears twice the last entry wins.
            foreach (ExeFile file in files)
            {
                if (file.Name.Equals("DARM.msi"))
                {
                    darmMSI = file;
                }
                else if (file.Name.Equals("DARMConfig.exe"))
                {
                    darmConfig = file;
                }
            }
            if (darmMSI == null)
            {
                throw new MissingParameterException("Files does not contain data for DARM.msi");
            }
            // The config tool is required only for installs, because Launch downloads it only in
            // that case.
            if (requestedAction == RequestedAction.Install && darmConfig == null)
            {
                throw new MissingParameterException("Files does not contain data for DARMConfig.exe");
            }

        }


        /// <summary>
        /// This is the non-inverted form: true maps to "1" and false maps to "0".
        /// </summary>
        private void ParseRSMParameter(Hashtable taskParameter, string taskParameterKey, RSMConfigOptions rsmOption)
        {
            ParseRSMParameter(taskParameter, taskParameterKey, rsmOption, false);
        }

        /// <summary>
        /// Boolean.Parse accepts only "True" or "False", in any case and with surrounding
        /// whitespace. A value such as "yes" or "1" throws, is logged as a warning and adds
        /// nothing; a repeated option lands in the same catch. With inverse set, true maps to "0"
        /// and false maps to "1".
        /// </summary>
        private void ParseRSMParameter(Hashtable taskParameter, string taskParameterKey, RSMConfigOptions rsmOption, bool inverse)
        {
            if (taskParameter.ContainsKey(taskParameterKey))
            {
                try
                {
                    bool param = Boolean.Parse(taskParameter[taskParameterKey].ToString());
                    if (inverse)
                    {
                        if (param)
                        {
                            rsmConfig.Add(rsmOption, "0");
                        }
                        else
                        {
                            rsmConfig.Add(rsmOption, "1");
                        }
                    }
                    else
                    {
                        if (param)
                        {
                            rsmConfig.Add(rsmOption, "1");
                        }
                        else
                        {
                            rsmConfig.Add(rsmOption, "0");
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (Logger.IsWarnEnabled) Logger.Warn(String.Format("Exception in ParseParameter parsing {0}: ", taskParameterKey), ex);
                }
            }
        }

    }
}
