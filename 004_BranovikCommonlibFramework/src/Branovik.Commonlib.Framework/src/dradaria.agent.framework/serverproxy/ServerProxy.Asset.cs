namespace dradaria.agent.framework.serverproxy
{
    public partial class ServerProxy
    {
        /// <summary>Sends asset discovery results of job jobID; throws when they could not be delivered.</summary>
        public void SubmitAssetData(int jobID, bool jobComplete, string errorMessage, string scheduleType, T_AssetData[] assets)
        {
            Call("SubmitAssetData", (c, id) => { c.SubmitAssetData(id, jobID, jobComplete, errorMessage, scheduleType, assets); return true; });
        }
    }
}
