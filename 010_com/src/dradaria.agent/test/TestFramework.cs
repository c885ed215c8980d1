/*
 * Runs text-scripted tests. Start reads a master file that is either a test file itself or lists
 * test files on FILE lines, and ProcessOneTestFile reads each test file, creates the named
 * TestFrameworkComponent by reflection and runs one test case per TESTCASE block. All reading goes
 * through GetLine, which drops blank lines and lines starting with //, and expands one %NAME%
 * environment variable per line. Results are combined with AND so later tests still run after a
 * failure, and errors are logged through the AgentLog given to the constructor rather than thrown.
 */
namespace dradaria.agent.test
{
    using dradaria.agent.framework;
    using dradaria.agent.test;
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    public class TestFramework
    {
        private string m_testFilename;
        private AgentLog m_Logger;

        public TestFramework(AgentLog Logger)
        {
            this.m_Logger = Logger;
        }

        /// <summary>
        /// Returns the next meaningful line, trimmed, or null at end of stream. Lines that are
        /// empty after trimming, or that start with //, are consumed and skipped.
        /// </summary>
        public string GetLine(StreamReader sr)
        {
            string str;
            while ((str = sr.ReadLine()) != null)
            {
                str = str.Trim();
                if ((str.Length != 0) && !str.StartsWith("//"))
                {
                    break;
                }
            }
            // Only the first %...% pair is replaced. For example, with TOOLS set to abc,
            // "path=%TOOLS%\bin" becomes "path=abc\bin", and a second pair on the same line stays
            // as written. A lone % with no closing one leaves the line unchanged, and so does a
            // variable that is unset or blank, the latter with a warning.
            if (!string.IsNullOrWhiteSpace(str))
            {
                int index = str.IndexOf('%', 0);
                if (index != -1)
                {
                    string name = null;
                    string str4 = null;
                    string str5 = null;
                    string environmentVariable = null;
                    int startIndex = 0;
                    int length = 0;
                    int num3 = str.IndexOf('%', index + 1);
                    if (num3 != -1)
                    {
                        name = str.Substring(index + 1, (num3 - index) - 1);
                        environmentVariable = Environment.GetEnvironmentVariable(name);
                        if (string.IsNullOrWhiteSpace(environmentVariable))
                        {
                            this.m_Logger.Warn("GetLine: keyword value no found in environment: " + name);
                        }
                        else
                        {
                            // The text before the opening % and the text after the closing % are
                            // kept on either side of the variable's value.
                            str4 = str.Substring(0, (index - 1) + 1);
                            startIndex = num3 + 1;
                            length = str.Length - (num3 + 1);
                            str5 = str.Substring(startIndex, length);
                            str = str4 + environmentVariable + str5;
                        }
                    }
                }
            }
            return str;
        }

        /// <summary>
        /// Creates the class named on a TESTCASE line, looked up as
        /// dradaria.agent.test.&lt;name&gt; in this assembly, and attaches the framework, file name
        /// and logger through Init. It returns null if no such type exists. If the type is not a
        /// TestFrameworkComponent, the cast gives null and Init throws; the catch then also returns
        /// null, logging only at Debug level.
        /// </summary>
        private TestFrameworkComponent TestClassFactory(string testClassName)
        {
            object obj2 = null;
            TestFrameworkComponent component = null;
            string fullName = "dradaria.agent.test." + testClassName;
            if (string.IsNullOrWhiteSpace(fullName))
            {
                this.m_Logger.Error("TestClassFactory: testClassName is null");
                return null;
            }
            try
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                obj2 = executingAssembly.CreateInstance(fullName);
                if (obj2 != null)
                {
                    component = obj2 as TestFrameworkComponent;
                    component.Init(this, this.m_testFilename, this.m_Logger);
                }
            }
            catch (Exception exception)
            {
                this.m_Logger.Debug("TestFramework:TestClassFactory: exception caught: " + exception.Message);
                component = null;
            }
            return component;
        }

        /// <summary>
        /// Returns false if the master file cannot be opened, if a FILE line has no name, or if a
        /// listed file does not exist. The last two cases stop at once, leaving later FILE lines
        /// unread. Lines that start with neither keyword are skipped.
        /// </summary>
        public bool Start(string testFilename)
        {
            bool flag = true;
            StreamReader reader = null;
            try
            {
                reader = new StreamReader(testFilename);
                if (reader != null)
                {
                    string str = this.GetLine(reader);
                    while (str != null)
                    {
                        if (str.Trim().StartsWith("TESTCASE"))
                        {
                            // A TESTCASE line means the master file is itself a test file, so it
                            // is opened again, processed whole, and its result returned. The first
                            // reader is closed by the finally block.
                            return this.ProcessOneTestFile(testFilename);
                        }
                        if (str.Trim().StartsWith("FILE"))
                        {
                            // The path is the text after the first colon and before any second
                            // colon. For example, "FILE: tests\disk.txt" gives "tests\disk.txt".
                            string[] strArray = str.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            if (strArray.GetLength(0) < 2)
                            {
                                this.m_Logger.Error("TestFramework:start: keyword 'FILE' needs a filename");
                                return false;
                            }
                            string path = strArray[1].Trim();
                            if (!File.Exists(path))
                            {
                                this.m_Logger.ErrorFormat("TestFramework:start: file does not exist: {0}", new object[] { path });
                                return false;
                            }
                            try
                            {
                                // The call is evaluated before && flag, so each listed file is
                                // processed even when an earlier one failed. An exception caught
                                // here is logged without changing flag.
                                flag = this.ProcessOneTestFile(path) && flag;
                            }
                            catch (Exception exception)
                            {
                                this.m_Logger.Error("TestFramework:Start: ProcessOneTestFile exception: " + exception.Message);
                            }
                        }
                        str = this.GetLine(reader);
                    }
                    reader.Close();
                    reader = null;
                }
                else
                {
                    this.m_Logger.ErrorFormat("TestFramework:start: cannot find file [{0}]", new object[] { testFilename });
                    flag = false;
                }
            }
            catch (Exception exception2)
            {
                this.m_Logger.Debug("TestFramework:start: exception caught: " + exception2.Message);
                flag = false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return flag;
        }

        /// <summary>
        /// Expects a file such as "TESTCASE: RemediationTest", then key=value lines, then a bare
        /// "TESTCASE" line, then more key=value lines; that example runs RemediationTest twice,
        /// each time with fresh data. The class name is read only from the first TESTCASE line, and
        /// that one component serves every later case. Lines before the first TESTCASE line are
        /// skipped.
        /// </summary>
        public bool ProcessOneTestFile(string testFilename)
        {
            bool flag = true;
            string testClassName = null;
            TestFrameworkComponent component = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(testFilename))
                {
                    StreamReader reader = new StreamReader(testFilename);
                    if (reader != null)
                    {
                        string line = this.GetLine(reader);
                        while (line != null)
                        {
                            if (line.Trim().StartsWith("TESTCASE"))
                            {
                                string[] strArray;
                                // Later TESTCASE lines keep using the first class, so any name
                                // they carry is ignored.
                                if (testClassName == null)
                                {
                                    strArray = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (strArray.GetLength(0) < 2)
                                    {
                                        this.m_Logger.ErrorFormat("TestFramework:start: file {0} missing test class name", new object[] { testFilename });
                                        return false;
                                    }
                                    testClassName = strArray[1].Trim();
                                    component = this.TestClassFactory(testClassName);
                                    if (component == null)
                                    {
                                        this.m_Logger.ErrorFormat("TestFramework:start: instance not created from {0} ", new object[] { testClassName });
                                        return false;
                                    }
                                }
                                try
                                {
                                    TestFrameworkData theData;
                                    this.m_Logger.DebugFormat("Running testcase: {0}", new object[] { line });
                                    theData = component.CreateTestData();
                                    // Only a line that is exactly TESTCASE after trimming ends the
                                    // block; a line like "TESTCASE: Other" is passed to
                                    // FillTestData instead. The stopping line stays in line, so
                                    // the outer loop sees it and starts the next case without
                                    // reading another line.
                                    while ((line = this.GetLine(reader)) != null)
                                    {
                                        if (line.Trim().CompareTo("TESTCASE") == 0)
                                        {
                                            break;
                                        }
                                        component.FillTestData(theData, line);
                                    }
                                    // RunTest runs before && flag is evaluated, so later cases
                                    // still run after a failure. An exception from FillTestData or
                                    // RunTest marks the file as failed, and processing moves on.
                                    flag = component.RunTest(theData) && flag;
                                }
                                catch (Exception exception)
                                {
                                    this.m_Logger.Error("TestFramework:start: testcase exception: " + exception.Message);
                                    flag = false;
                                }
                            }
                            else
                            {
                                line = this.GetLine(reader);
                            }
                        }
                    }
                    reader.Close();
                }
                else
                {
                    this.m_Logger.ErrorFormat("TestFramework:start: cannot find file [{0}]", new object[] { testFilename });
                    flag = false;
                }
            }
            catch (Exception exception2)
            {
                this.m_Logger.Debug("TestFramework:start: exception caught: " + exception2.Message);
                flag = false;
            }
            return flag;
        }
    } 
}
