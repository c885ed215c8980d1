using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.test.modules
{
    /// <summary>
    /// A tiny scan module for tests and tries of the agent's cycle (not part of the product): each scan reports the
    /// task's parameter "Value" as the scan detail "Value"; CleanUp remembers the task ids it was called for.
    /// </summary>
    public class TestScan : NBaseModule
    {
        private readonly List<int> cleanedUp = new List<int>();

        public override DTOResponse Execute(DTORequest request)
        {
            T_CookedWithState cooked = new T_CookedWithState { ScanDetail = "Value", CookedData = Convert.ToString(request.getTaskParameter()["Value"]) };
            T_DataWithState data = new T_DataWithState { TaskID = request.TaskID, ScanTime = DateTime.UtcNow, Cooked = new[] { cooked } };
            return new DTOResponse(new[] { data }, request.TaskID);
        }

        public override void CleanUp(DTORequest request)
        {
            lock (cleanedUp)
            {
                cleanedUp.Add(request.TaskID);
            }
        }

        public int[] CleanedUp
        {
            get { lock (cleanedUp) { return cleanedUp.ToArray(); } }
        }
    }
}
