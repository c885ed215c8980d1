using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    public partial class DTOResponse
    {
        /// <summary>Asset discovery results: the data sender sends them as asset data of the job.</summary>
        public const int TYPE_ASSET_DISCO_TASK = 3;

        private T_AssetData[] assetData;
        private bool assetJobComplete;
        private string assetErrorMessage;
        private string assetScheduleType;

        /// <summary>Devices found by asset discovery job 'jobId', or (jobComplete) the end of the job with its error.</summary>
        public DTOResponse(T_AssetData[] assets, int jobId, bool jobComplete, string errorMessage)
            : this(assets, jobId, jobComplete, errorMessage, false, null)
        {
        }

        /// <summary>As above; with withScheduleType the job's scheduler type goes to the server with the data.</summary>
        public DTOResponse(T_AssetData[] assets, int jobId, bool jobComplete, string errorMessage, bool withScheduleType, string scheduleType)
        {
            taskType = TYPE_ASSET_DISCO_TASK;
            id = jobId;
            createdUtc = System.DateTime.UtcNow;
            assetData = assets;
            assetJobComplete = jobComplete;
            assetErrorMessage = errorMessage;
            assetScheduleType = withScheduleType ? scheduleType : null;
        }

        public T_AssetData[] GetAssetData() { return assetData; }

        public bool IsAssetJobComplete() { return assetJobComplete; }

        public string GetAssetErrorMessage() { return assetErrorMessage; }

        public string GetAssetScheduleType() { return assetScheduleType; }
    }
}
