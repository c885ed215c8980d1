using dradaria.agent.framework;

namespace dradaria.agent.module.asset
{
    /// <summary>
    /// The asset discovery module (ModuleInfo.ASSET_DISCO_CLASSNAME in NaAssetDiscovery.dll). InstanceFactory keeps one
    /// instance; each job runs in an NAAssetMgr of its own, which keeps the job's state and sends its results (the devices
    /// found and the job's end) through the DataSender itself, so nothing is returned for the worker thread to send again.
    /// </summary>
    public class NAAssetDiscovery : NBaseModule
    {
        public override DTOResponse Execute(DTORequest request)
        {
            DTOResponse response;
            new NAAssetMgr().Run(request, out response);
            return null;
        }
    }
}
