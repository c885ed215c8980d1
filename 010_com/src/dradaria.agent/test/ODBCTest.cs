/*
 * Runs the ODBC module once, in process: it builds a request by hand, loads the module class from
 * its assembly file through InstanceFactory, and calls Execute on it. start only forwards to that
 * one simulation.
 */
namespace dradaria.agent.test
{
    using dradaria.agent.factory;
    using dradaria.agent.framework;
    using dradaria.agent.framework.util;
    using System.Collections;

    public class ODBCTest
    {
        public void start()
        {
            this.simulateModuleUpgrade();
        }

        public void simulateModuleUpgrade()
        {
            string fullName = "ODBCModule.dll";
            string className = "dradaria.agent.module.odbc.Generic";
            // Columns are described by indexed key pairs, Column.N.Name and Column.N.Regex, for N
            // = 0, 1 and 2. Every value, including the port and the timeout, is passed as a
            // string.
            DTORequest request = new DTORequest(new Hashtable { { Keys.TASK_ID, "176" }, { Keys.TARGET_URI, "192.168.40.20" }, { Keys.ODBC_DatabaseDriver, "SQL Server" }, { Keys.ODBC_DatabasePort, "1433" }, { Keys.ODBC_DatabaseName, "config" }, { Keys.ODBC_DatabaseUsername, "sa" }, { Keys.ODBC_DatabasePassword, "Password" }, { Keys.ODBC_DatabaseQuery, "Select * from config" }, { Keys.ODBC_TimeOut, "60000" }, { "Column.0.Name", "KEY" }, { "Column.0.Regex", "test" }, { "Column.1.Name", "VALUE" }, { "Column.1.Regex", "test" }, { "Column.2.Name", "Editable" }, { "Column.2.Regex", "test" } });
            // The request gets the OnceNow scheduler name, with a null second argument, before it
            // reaches the module. The response that Execute returns is discarded.
            request.setScheduler("OnceNow", null);
            NBaseModule instanceOfClass = InstanceFactory.GetInstanceOfClass(fullName, className);
            instanceOfClass.Execute(request);
        }

        public void simulateUpdateClientUpgrade()
        {
        }


        public void simulateAgentUpgrade()
        {
        }

    } 
}
