/*
 * Prepares an uninstall script launch: it downloads the listed files other than OpenSsh ones, then
 * writes a fresh settings file naming the task and every file in list order.
 */
using System;
using System.Collections;



using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.exception;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using System.IO;


namespace dradaria.agent.module.RemoteExecutionModule
{
    class RCUnInstScriptLogicTask : RemoteControlTask
    {

        protected override void ParseParameter(System.Collections.Hashtable taskParameter)
        {
            // No parameters are read beyond the base ones.
            base.ParseParameter(taskParameter);

        }

        protected override void DoBeforeLaunch()
        {
            for (int i = 0; i < m_FileList.Count; i++)
            {
                ExeFile hash = (ExeFile)m_FileList[i];
                // Only names containing OpenSsh are skipped; the rest are downloaded with their
                // digests before the base launch step.
                if (false == hash.Name.Contains("OpenSsh"))
                {
                    DownloadFile(m_downloadURI, hash.Name, hash.Digest);
                }
            }

            base.DoBeforeLaunch();
        }

        // create the remote control configuration file
        protected override void CreateStubConfig(string strFile)
        {
            base.CreateStubConfig(strFile);

            string tempPath = System.AppDomain.CurrentDomain.BaseDirectory + m_uniqueID;
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            string iniFilename = tempPath + "\\" + strFile;
            // The old file is deleted so that no stale keys remain in it.
            File.Delete(iniFilename);

            INIFileHelper ini = new INIFileHelper(iniFilename);
            ini.WriteValue(CONFIG_SECTION, CONFIG_RCVERSION, CONFIG_RCVERVALUE);
            ini.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_REMOTECONTROLTASK, "UnInstScriptLogic");
             ini.WriteValue(CONFIG_SECTION, KEY_UNIQUEID, m_uniqueID);

            for (int i = 0; i < m_FileList.Count; i++)
            {
                ExeFile hash = (ExeFile)m_FileList[i];
                // Entries are numbered from 1 over the whole list, including files that were not
                // downloaded.
                string strFileName = "FileName" + Convert.ToString(i + 1);
                ini.WriteValue(CONFIG_SECTION, strFileName, hash.Name);
            }           

        }//CreateStubConfig

    }//class RCUnInstScriptLogicTask

}//namespace
