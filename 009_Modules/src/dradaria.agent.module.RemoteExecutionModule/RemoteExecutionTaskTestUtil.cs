/*
 * Flattens a task parameter Hashtable into text lines and writes them to a file in the current
 * working directory, for later use as test case input. A "Files" entry, an ArrayList of ExeFile,
 * becomes one bracketed line of pipe-separated fields. A "TargetConfigs" entry, a two-level string
 * dictionary, becomes one bracketed line of key and key=value pairs. Any other key becomes
 * key=value. Parsing and writing sit in separate try blocks, so a parse failure still writes
 * whatever text was built before the exception.
 */
using System;
using System.Collections;
using dradaria.agent.framework;
using System.Collections.Generic;
using log4net;
using System.IO;

namespace dradaria.agent.module.RemoteExecutionModule
{
    public class RemoteExecutionTaskTestUtil
    {
        /// <summary>
        /// Hashtable enumeration order is unspecified, so the order of output lines can differ
        /// between runs with the same parameters.
        /// </summary>
        public static void extractTaskParametersIntoTestCase(Hashtable taskParameter)
        {
            string outputString = "";
            // The default name is used unless a non-empty "Files" list replaces it. "MMM" gives
            // the current culture's abbreviated month name.
            string fileName = "Output-" + DateTime.Now.ToString("yyyy-MMM-dd") + ".txt";
            try
            {
                //used for parsing parameter Files
                ArrayList exeFileList;
                String parameterString_1;
                int j;
                ExeFile currentFile;
                //used for parsing parameter TargetConfigs
                Dictionary<String, Dictionary<String, String>> dictionaryLevelOne;
                String parameterString_2;
                String dictionaryLevelTwoString;
                foreach (DictionaryEntry singleObject in taskParameter)
                {

                    if (singleObject.Key.Equals("Files"))
                    {
                        // arraylist
                        exeFileList = (ArrayList)singleObject.Value;
                        parameterString_1 = "";
                        for (j = 0; j < exeFileList.Count; j++)
                        {
                            currentFile = (ExeFile)exeFileList[j];
                            parameterString_1 = parameterString_1 + "Digest=" + currentFile.Digest + "|";
                            parameterString_1 = parameterString_1 + "FileType=" + currentFile.Type + "|";
                            parameterString_1 = parameterString_1 + "Length=" + currentFile.Length + "|";

                            // Only the last file omits the " & " separator and names the output
                            // file. Files A and B give "Digest=..|FileType=..|Length=..|Name=A &
                            // Digest=..|FileType=..|Length=..|Name=B".
                            if (j == exeFileList.Count - 1)
                            {
                                parameterString_1 = parameterString_1 + "Name=" + currentFile.Name;
                                // With an empty list this line never runs, so the date-only name
                                // is kept.
                                fileName = currentFile.Name + "-TestCase-" + DateTime.Now.ToString("yyyy-MMM-dd") + ".txt";
                            }
                            else
                            {
                                parameterString_1 = parameterString_1 + "Name=" + currentFile.Name + " & ";
                            }

                        }

                        outputString = outputString + singleObject.Key.ToString() + "=[" + parameterString_1 + "]" + "\n";

                    }
                    else if (singleObject.Key.Equals("TargetConfigs"))
                    {
                        // dictionary
                        dictionaryLevelOne = (Dictionary<String, Dictionary<String, String>>)singleObject.Value;
                        parameterString_2 = "";
                        foreach (KeyValuePair<String, Dictionary<String, String>> dictionaryLevelOneObject in dictionaryLevelOne)
                        {
                            dictionaryLevelTwoString = "";
                            foreach (KeyValuePair<String, String> dictionaryLevelTwoObject in dictionaryLevelOneObject.Value)
                            {
                                dictionaryLevelTwoString = dictionaryLevelTwoString + dictionaryLevelTwoObject.Key + "=" + dictionaryLevelTwoObject.Value + "|";
                            }
                            // Drops the trailing "|". An empty inner dictionary makes this
                            // Substring(0, -1), which throws; the catch below stops parsing and
                            // the partial text is still written.
                            dictionaryLevelTwoString = dictionaryLevelTwoString.Substring(0, dictionaryLevelTwoString.Length - 1);
                            // Outer key "T1" holding {a=1, b=2} contributes "T1|a=1|b=2".
                            parameterString_2 = parameterString_2 + dictionaryLevelOneObject.Key + "|" + dictionaryLevelTwoString;
                        }

                        outputString = outputString + singleObject.Key.ToString() + "=[" + parameterString_2 + "]" + "\n";

                    }
                    else
                    {
                        // The value is converted with its own ToString(), so the collection types
                        // other than the two handled above print only their type name.
                        outputString = outputString + singleObject.Key + "=" + singleObject.Value + "\n";
                    }


                }
            }
            catch (Exception e)
            {
                // Output built so far is kept and written by the next block.
                Console.WriteLine("ERROR: " + e.Message);
            }

            try
            {
                // output to a file for future test case generation use
                FileInfo outputFile = new FileInfo(fileName);

                // false overwrites any existing file of the same name instead of appending.
                using (StreamWriter outputStream = new StreamWriter(outputFile.FullName, false, System.Text.Encoding.Default))
                {
                    outputStream.WriteLine(outputString);
                    outputStream.Close();
                }

            }
            catch (Exception e)
            {
                // A write failure is only reported to the console and the method returns normally.
                Console.WriteLine("ERROR: " + e.Message);
            }

        }
    }
}
