/*
 * Makes sure each listed module DLL is present and current in the module folder. When the file is
 * missing, or its file version is older than the listed version, the DLL is downloaded to a temp
 * folder, its SHA-1 digest is checked, and it is copied over the existing file. Modules whose copy
 * throws are collected. If there are any, BuildUpgradeTaskRequest turns them into one upgrade
 * request stored in the shared request map. All of this happens under a lock on that map.
 */
using System;
using System.Collections;
using System.IO;
using dradaria.agent.framework;
using log4net;
using dradaria.agent.framework.util;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.factory;

namespace dradaria.agent.controller
{
	/// <summary>
	/// Module Upgrade is responsible for preparing the upgrade task and
	/// inserting it into the request map.
	/// </summary>
	public class ModuleUpgrade
	{
		#region current class logger
		/// <summary>
		/// One static logger shared by all instances.
		/// </summary>
		private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(ModuleUpgrade)));
		#endregion



		/// <summary>
		/// Updates the module dlls and adds the upgrade task to the request map
		/// for the modules that could not be replaced.
		/// </summary>
		/// <param name="moduleArray">Modules to check</param>
		/// <param name="mTaskTable">request map</param>
		/// <param name="dllPathTemp">download folder</param>
		/// <param name="dllPathModule">module folder</param>
		public bool UpdateModuleUpgradeTask(T_MMS_Module[] moduleArray,	Hashtable mTaskTable,
			string dllPathTemp,	string dllPathModule)
		{
			// Stays true unless an exception reaches the outer catch, such as a malformed version
			// string or a download failure.
			bool retValue = true;

            try
            {
			
			
				logger.Debug("ModuleUpgrade.updateModuleUpgradeTask() : Begin");
				logger.Info("Preparing to create a module upgrade task ...");

				Hashtable upgradedModules = null;
				Hashtable checkModules = null;

				// The lock is held through downloads and copies, so other code locking mTaskTable
				// waits for the whole pass.
				lock (mTaskTable)
				{
                

					// upgradedModules collects failed copies keyed by filename. checkModules
					// remembers filenames already handled, so a repeated entry in moduleArray is
					// skipped.
					upgradedModules = new Hashtable();
					checkModules=new Hashtable();

					logger.Info("Generating a upgrade list ...");
					foreach (T_MMS_Module mod in moduleArray)
					{
					
        
						if(checkModules[mod.Filename]==null)
						{
							
							string dllPathTempdown=Path.Combine(dllPathTemp, mod.Filename);

            
							string dllPathModuleFileName=Path.Combine(dllPathModule, mod.Filename);
							// A missing DLL is downloaded and verified first. If the copy
							// succeeds, continue skips the version check and the checkModules
							// entry. If verification fails, it falls through to the version
							// comparison below.
							if(!File.Exists(dllPathModuleFileName))
							{
								FileDownloader.DownloadFromServer(mod.DownloadPath, dllPathTempdown);
								if (SHA1Helper.VerifySha1(dllPathTempdown, ServiceToDllMap.Instance.getSHA1digest(mod.Filename), logger))
								{
									try
									{
										File.Copy(dllPathTempdown,dllPathModuleFileName,true);
                                        
										FileIOHelper fileio = new FileIOHelper();
										fileio.DeleteFile(dllPathTempdown,logger);
                                    
										continue;
									}
									catch(Exception e)
									{
										logger.ErrorFormat("Failed to copy  {0}->{1} with error:{2}", dllPathTempdown,dllPathModuleFileName,e.Message);
										// The file could not be replaced directly, so the module
										// is queued for the upgrade task instead.
										upgradedModules.Add(mod.Filename, mod);
										logger.InfoFormat("Added {0} to Upgrade Task module list",dllPathTempdown);
										continue;
									}
								}
							}

							string currentVersion = FileIOHelper.FileVersion(dllPathModuleFileName);
							if(currentVersion==null)
							{
								currentVersion="0.0.0.0";
							}


							// System.Version throws on a malformed string, which aborts the whole
							// pass through the outer catch, and no task is built.
							System.Version newVersion = new System.Version(mod.Version);		
							System.Version oldVersion = new System.Version(currentVersion);

							if (newVersion > oldVersion)
							{
								logger.InfoFormat("UpdateModuleUpgradeTask: The module dll {0} is out of date. Version mismatch. Downloading the dll file.", mod.Filename);
								FileDownloader.DownloadFromServer(mod.DownloadPath, dllPathTempdown);
								if (SHA1Helper.VerifySha1(dllPathTempdown, ServiceToDllMap.Instance.getSHA1digest(mod.Filename), logger))
								{
									try
									{
										File.Copy(dllPathTempdown,dllPathModuleFileName,true);
										FileIOHelper fileio = new FileIOHelper();
										fileio.DeleteFile(dllPathTempdown,logger);
                                    
									}
									catch(Exception e)
									{
										logger.ErrorFormat("Failed to copy  {0}->{1} with error:{2}", dllPathTempdown,dllPathModuleFileName,e.Message);
										upgradedModules.Add(mod.Filename, mod);
										logger.InfoFormat("Added {0} to Upgrade Task module list",dllPathTempdown);
									}
								}
							}
							// Recorded even when the download or verification did not succeed, so
							// later duplicates of this filename are not retried in the same pass.
							checkModules.Add(mod.Filename,currentVersion);
						
						}
			

				
              
                    
					}

                

					// A request is built only when at least one copy failed.
					if (upgradedModules.Count > 0)
						BuildUpgradeTaskRequest(upgradedModules, mTaskTable);

					upgradedModules.Clear();         
					checkModules.Clear();   
				} // lock

				logger.Debug("ModuleUpgrade.updateModuleUpgradeTask() : End");
			
			} 
            catch (Exception e) 
            {
				retValue = false;
				logger.Error("Failed to create a module upgrade task.", e);
			}
			return retValue;
		}

        /// <summary>
		/// Builds the upgrade request and inserts it into the request map.  
		/// </summary>
		/// <param name="upgrademodules">Modules to be upgraded</param>
		/// <param name="mTaskTable">request map</param>		
		public void BuildUpgradeTaskRequest(Hashtable upgrademodules, Hashtable mTaskTable)
		{
			logger.Info("Faking a module upgrade task ...");
			// Filenames are taken from the Hashtable's values, so their order in the list is not
			// fixed.
			string[] modulelist = new string[upgrademodules.Count];
			int index = 0;
            foreach(T_MMS_Module module in upgrademodules.Values)
                modulelist[index++] = module.Filename;

			DTORequest upgradeTaskRequest  = DTORequestBuilder.BuildUpgradeTaskRequest(modulelist);
			logger.Info("Built an upgrade task request");
			// The request is added under its TaskID string only if that key is not already in the
			// map; an existing entry is left untouched.
			string taskID = upgradeTaskRequest.TaskID.ToString();
			if (mTaskTable[taskID] == null)
				mTaskTable.Add(taskID, upgradeTaskRequest);
            logger.Debug("Added upgrade task to queue with ID: " + taskID);	
		}
	}
}
