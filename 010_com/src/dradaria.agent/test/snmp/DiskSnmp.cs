/*
 * Runs the GenericSnmp class of SNMPModule.dll once with a hand-built request. The request holds
 * SNMP connection settings, one group of four hrStorage table columns from HOST-RESOURCES-MIB, and
 * four scan details derived from those columns.
 */
namespace dradaria.agent.test.snmp
{
    using dradaria.agent.factory;
    using dradaria.agent.framework;
    using dradaria.agent.framework.util;
    using System;
    using System.Collections;
    using log4net;

    [Serializable]
                                                                                                        public class DiskSnmp
    {
        public static dradaria.agent.framework.AgentLog Logger = new dradaria.agent.framework.AgentLog(LogManager.GetLogger(typeof(DiskSnmp)), null, null);

        public void start()
        {
            Hashtable details = new Hashtable();
            details.Add(Keys.TASK_ID, "123123");
            details.Add(Keys.TARGET_URI, "192.168.40.111");
            details.Add(Keys.PORT, "161");
            details.Add(Keys.SNMP_TIMEOUT, "10000");
            details.Add(Keys.SNMP_RETRY, "3");
            details.Add(Keys.SNMP_VERSION, "2");
            details.Add("Community", "public");
            // The null index is stored as a key with a null value, which Hashtable permits.
            details.Add("Group.0.TargetIndex.0", null);
            details.Add("Group.0.TargetValue.0", "Virtual Memory");
            // Groups and scan details are flattened into indexed keys: Group.N.Var.M.VarName.0
            // with its OID.0, and Scandetail.N.ScandetailName.0 with its Recipe.0 and Type.0. The
            // $ names in the recipes match these VarName values.
            details.Add("Group.0.Var.0.VarName.0", "hrStorageDescr");
            details.Add("Group.0.Var.0.OID.0", "1.3.6.1.2.1.25.2.3.1.3");
            details.Add("Group.0.Var.1.VarName.0", "hrStorageUsed");
            details.Add("Group.0.Var.1.OID.0", "1.3.6.1.2.1.25.2.3.1.6");
            details.Add("Group.0.Var.2.VarName.0", "hrStorageSize");
            details.Add("Group.0.Var.2.OID.0", "1.3.6.1.2.1.25.2.3.1.5");
            details.Add("Group.0.Var.3.VarName.0", "hrStorageAllocationUnit");
            details.Add("Group.0.Var.3.OID.0", "1.3.6.1.2.1.25.2.3.1.4"); 
            // In HOST-RESOURCES-MIB, hrStorageSize and hrStorageUsed count allocation units, and
            // hrStorageAllocationUnit is the number of bytes per unit. Multiplying by the unit and
            // dividing by 1024 therefore gives kibibytes; for example, size 1000 with unit 4096
            // gives 4000.
            details.Add("Scandetail.0.ScandetailName.0", "DISK_TOTAL");
            details.Add("Scandetail.0.Recipe.0", "$hrStorageSize $hrStorageAllocationUnit * 1024 /");
            details.Add("Scandetail.0.Type.0", "UINT64");

            details.Add("Scandetail.1.ScandetailName.0", "DISK_FREE");
            // Free space is size minus used, converted the same way. For example, size 1000, used
            // 250 and unit 4096 give 750 × 4096 / 1024 = 3000.
            details.Add("Scandetail.1.Recipe.0", "$hrStorageSize $hrStorageUsed - $hrStorageAllocationUnit * 1024 /");
            details.Add("Scandetail.1.Type.0", "UINT64");

            details.Add("Scandetail.2.ScandetailName.0", "DISK_USED");
            details.Add("Scandetail.2.Recipe.0", "$hrStorageUsed $hrStorageAllocationUnit * 1024 /");
            details.Add("Scandetail.2.Type.0", "UINT64");

            details.Add("Scandetail.3.ScandetailName.0", "DISK_USAGE");
            // Usage is used divided by size, times 100; for example, 250 units used of 1000 gives
            // 25.
            details.Add("Scandetail.3.Recipe.0", "$hrStorageUsed $hrStorageSize / 100 *");
            details.Add("Scandetail.3.Type.0", "PERCENT");
   
            DTORequest request = new DTORequest(details);
            NBaseModule instanceOfClass = InstanceFactory.GetInstanceOfClass("SNMPModule.dll", "dradaria.agent.module.snmp.GenericSnmp");
            instanceOfClass.Execute(request);
        }
    } 
}
