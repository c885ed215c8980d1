/*
 * Base class for a scripted test. TestFramework creates a subclass by reflection and calls Init,
 * then for each test case calls CreateTestData, FillTestData once per line, and RunTest.
 */
namespace dradaria.agent.test
{
    using dradaria.agent.framework;
    using System;

    [Serializable]
    public abstract class TestFrameworkComponent
    {
        public string m_testFilename;

        public AgentLog m_Logger;

        public TestFramework m_framework;

        protected TestFrameworkComponent()
        {
        }

        public abstract TestFrameworkData CreateTestData();


        /// <summary>
        /// Each line it receives is already trimmed and has any %NAME% variable expanded.
        /// </summary>
        public abstract void FillTestData(TestFrameworkData data, string line);


        public void Init(TestFramework framework, string testFilename, AgentLog Logger)
        {
            this.m_framework = framework;
            this.m_testFilename = testFilename;
            this.m_Logger = Logger;
        }

     
        public abstract bool RunTest(TestFrameworkData data);
    } 
}
