using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// The SOAP binding of the central server: document/literal, wrapped. Each method posts one request element
    /// named after the method (its children are the parameters, in order) in namespace <see cref="Namespace"/>,
    /// with SOAPAction "Namespace + method name", and gets back "&lt;method&gt;Response" holding "&lt;method&gt;Result".
    /// Every request carries the caller's appliance id first.
    /// </summary>
    [WebServiceBinding(Name = "ServerServiceSoap", Namespace = Namespace)]
    public partial class ServerServiceClient : SoapHttpClientProtocol
    {
        public const string Namespace = "http://dradaria.agent/wsp/";

        [SoapDocumentMethod(Namespace + "CheckConfig", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public T_CheckConfig[] CheckConfig(int applianceID)
        {
            return (T_CheckConfig[])Invoke("CheckConfig", new object[] { applianceID })[0];
        }

        [SoapDocumentMethod(Namespace + "GetConfig", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public T_Config[] GetConfig(int applianceID, string[] configTypes)
        {
            return (T_Config[])Invoke("GetConfig", new object[] { applianceID, configTypes })[0];
        }

        [SoapDocumentMethod(Namespace + "ListModules", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public T_MMS_Module[] ListModules(int applianceID)
        {
            return (T_MMS_Module[])Invoke("ListModules", new object[] { applianceID })[0];
        }

        [SoapDocumentMethod(Namespace + "GetTaskList", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public T_TaskConfig[] GetTaskList(int applianceID, bool changedOnly)
        {
            return (T_TaskConfig[])Invoke("GetTaskList", new object[] { applianceID, changedOnly })[0];
        }

        [SoapDocumentMethod(Namespace + "GetAssetDiscoJobTaskList", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public T_MMS_AssetJob[] GetAssetDiscoJobTaskList(int applianceID, bool changedOnly, int uniqueApplianceID)
        {
            return (T_MMS_AssetJob[])Invoke("GetAssetDiscoJobTaskList", new object[] { applianceID, changedOnly, uniqueApplianceID })[0];
        }

        [SoapDocumentMethod(Namespace + "GetAssetDiscoDeletedJobTaskList", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int[] GetAssetDiscoDeletedJobTaskList(int applianceID, int uniqueApplianceID)
        {
            return (int[])Invoke("GetAssetDiscoDeletedJobTaskList", new object[] { applianceID, uniqueApplianceID })[0];
        }

        [SoapDocumentMethod(Namespace + "GetRemediationTaskList", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public T_Action[] GetRemediationTaskList(int applianceID)
        {
            return (T_Action[])Invoke("GetRemediationTaskList", new object[] { applianceID })[0];
        }

        [SoapDocumentMethod(Namespace + "GetTaskStateStatusPriority", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public T_TasksStateStatusPriority[] GetTaskStateStatusPriority(int applianceID)
        {
            return (T_TasksStateStatusPriority[])Invoke("GetTaskStateStatusPriority", new object[] { applianceID })[0];
        }

        [SoapDocumentMethod(Namespace + "SendApplianceRestartedMessage", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SendApplianceRestartedMessage(int applianceID)
        {
            Invoke("SendApplianceRestartedMessage", new object[] { applianceID });
        }

        [SoapDocumentMethod(Namespace + "AddExclusion", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void AddExclusion(int applianceID, string ipAddress)
        {
            Invoke("AddExclusion", new object[] { applianceID, ipAddress });
        }

        [SoapDocumentMethod(Namespace + "GetRemoteExecutionTaskList", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public T_RemoteExecutionTask[] GetRemoteExecutionTaskList(int applianceID, bool allTasks, bool isXmpp)
        {
            return (T_RemoteExecutionTask[])Invoke("GetRemoteExecutionTaskList", new object[] { applianceID, allTasks, isXmpp })[0];
        }

        [SoapDocumentMethod(Namespace + "GetManagementTasks", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public T_ManagementTask[] GetManagementTasks(int applianceID, bool allTasks)
        {
            return (T_ManagementTask[])Invoke("GetManagementTasks", new object[] { applianceID, allTasks })[0];
        }

        [SoapDocumentMethod(Namespace + "ComponentStatusUpdate", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ComponentStatusUpdate(int applianceID, T_Config[] componentStatus)
        {
            Invoke("ComponentStatusUpdate", new object[] { applianceID, componentStatus });
        }

        /// <returns>the ids of the tasks the server does not know (deleted or disabled)</returns>
        [SoapDocumentMethod(Namespace + "SubmitScanData", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int[] SubmitScanData(int applianceID, T_DataWithState[] data)
        {
            return (int[])Invoke("SubmitScanData", new object[] { applianceID, data })[0];
        }

        /// <returns>the ids of the tasks the server does not know (deleted or disabled)</returns>
        [SoapDocumentMethod(Namespace + "SubmitRemoteExecutionTaskResults", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int[] SubmitRemoteExecutionTaskResults(int applianceID, T_RemoteExecutionTaskResult[] results)
        {
            return (int[])Invoke("SubmitRemoteExecutionTaskResults", new object[] { applianceID, results })[0];
        }
    }
}
