using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace dradaria.agent.framework.serverproxy
{
    public partial class ServerServiceClient
    {
        /// <summary>Results of an asset discovery job: the devices found since the last call (may be none),
        /// and whether the job is complete (with its error, empty when none). scheduleType is the job's
        /// scheduler type when the scan reports it, else null.</summary>
        [SoapDocumentMethod(Namespace + "SubmitAssetData", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SubmitAssetData(int applianceID, int jobID, bool jobComplete, string errorMessage, string scheduleType, T_AssetData[] assets)
        {
            Invoke("SubmitAssetData", new object[] { applianceID, jobID, jobComplete, errorMessage, scheduleType, assets });
        }
    }
}
