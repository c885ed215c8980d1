/*
 * Prepares an install script launch by collecting nine RSM_ option values from the task parameters
 * and writing them, with the task's file names, into a fresh settings file. ParseParameter fills
 * two parallel lists, m_OptionKey and m_OptionVal, whose indexes line up, and CreateStubConfig
 * walks them in the same order. DoBeforeLaunch downloads every listed file except OpenSsh ones
 * before the base launch step.
 */
using System;
using System.Collections;



using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;
using dradaria.agent.framework;

using NLocalMsg = dradaria.agent.framework.util.NLocalMsg; 
using System.IO;

namespace dradaria.agent.module.RemoteExecutionModule
{
    class RCInstScriptLogicTask : RemoteControlTask
    {
        /// <summary>
        /// Option names; the name at index i matches the value in m_OptionVal at index i.
        /// </summary>
        private ArrayList m_OptionKey;
        private ArrayList m_OptionVal;

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);


            //1. initialize the arraylist key
            m_OptionKey = new ArrayList();
            m_OptionKey.Add("RSM_DisplayTrayIcon");
            m_OptionKey.Add("RSM_DisableWallpaper");
            m_OptionKey.Add("RSM_AskPermissionFromUser");
            m_OptionKey.Add("RSM_WarningText");
            m_OptionKey.Add("RSM_WarningDuration");
            m_OptionKey.Add("RSM_AllowRCAfterWarningTimeout");
            m_OptionKey.Add("RSM_DisplayNotification");
            m_OptionKey.Add("RSM_DoNotAskPermission");
            m_OptionKey.Add("RSM_TargetPort");

            //Initialize the Arraylist value
            m_OptionVal = new ArrayList();
            // Prefilling keeps m_OptionVal the same length as m_OptionKey, because the ArrayList
            // indexer used below cannot add items.
            for (int i = 0; i < m_OptionKey.Count; i++)
            {
                m_OptionVal.Add("");
            }


            //2.check parameter and get all their value
            for (int i = 0; i < m_OptionKey.Count; i++)
            {
                string strValue = "";
                // The flag argument is true only for RSM_WarningText; each value starts empty
                // before the call.
                ParseParameter(taskParameter, m_OptionKey[i].ToString(), ref strValue, string.Compare("RSM_WarningText",
                        m_OptionKey[i].ToString()) == 0);
                m_OptionVal[i] = strValue;
            }

           
        }

        protected override void DoBeforeLaunch()
        {
            for (int i = 0; i < m_FileList.Count; i++)
            {
                ExeFile hash = (ExeFile)m_FileList[i];
                // Only files whose names contain OpenSsh are skipped.
                if (false == hash.Name.Contains("OpenSsh"))
                {
                    DownloadFile(m_downloadURI, hash.Name, hash.Digest);
                }
            }

            base.DoBeforeLaunch();
        }


        // create the remote control conifguration file
        protected override void CreateStubConfig(string strFile)
        {
            base.CreateStubConfig(strFile);

            string tempPath = System.AppDomain.CurrentDomain.BaseDirectory + m_uniqueID;
            if ( !Directory.Exists(tempPath) )
            {
                Directory.CreateDirectory(tempPath);
            }

            string iniFilename = tempPath + "\\" + strFile;
            // Removes any earlier file so that only the values written below are present.
            File.Delete(iniFilename);

            INIFileHelper ini = new INIFileHelper(iniFilename);
            ini.WriteValue(CONFIG_SECTION, CONFIG_RCVERSION, CONFIG_RCVERVALUE);
            ini.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_REMOTECONTROLTASK, "InstScriptLogic");
            ini.WriteValue(CONFIG_SECTION, KEY_UNIQUEID, m_uniqueID);


            // Writes all nine options in list order, empty ones included.
            for (int j = 0; j < m_OptionKey.Count; j++)
            {
                ini.WriteValue(CONFIG_SECTION, m_OptionKey[j].ToString(), m_OptionVal[j].ToString());
            }


            for (int i = 0; i < m_FileList.Count; i++)
            {
                ExeFile hash = (ExeFile)m_FileList[i];
                // Numbering starts at 1, so three files give FileName1 to FileName3; OpenSsh files
                // that were not downloaded are still listed.
                string strFileName = "FileName" + Convert.ToString(i + 1);
                ini.WriteValue(CONFIG_SECTION, strFileName, hash.Name);
            }  

        }

    }   
}//namespace
