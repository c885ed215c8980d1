using System;
using System.ComponentModel;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace dradaria.agent.framework.amt
{
    public delegate void RemoteControlCompletedEventHandler(object sender, RemoteControlCompletedEventArgs e);

    public class RemoteControlCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] results;

        internal RemoteControlCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>The PT_STATUS the device returned (0 = success).</summary>
        public uint Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (uint)results[0];
            }
        }
    }

    /// <summary>SOAP client of Intel AMT's RemoteControlService (port 16992/16993): power state and remote power commands.</summary>
    [WebServiceBinding(Name = "RemoteControlSoapBinding", Namespace = Ns)]
    public class RemoteControlService : SoapHttpClientProtocol
    {
        private const string Ns = "http://schemas.intel.com/platform/client/RemoteControl/2004/01";
        private SendOrPostCallback remoteControlCompleted;

        public event RemoteControlCompletedEventHandler RemoteControlCompleted;

        [SoapDocumentMethod(Ns + "#GetSystemPowerState", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Status")]
        public uint GetSystemPowerState(out uint SystemPowerState)
        {
            object[] results = Invoke("GetSystemPowerState", new object[0]);
            SystemPowerState = (uint)results[1];
            return (uint)results[0];
        }

        [SoapDocumentMethod(Ns + "#RemoteControl", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Status")]
        public uint RemoteControl(byte Command, uint IanaOemNumber, byte SpecialCommand, [XmlIgnore] bool SpecialCommandSpecified,
            ushort SpecialCommandParameter, [XmlIgnore] bool SpecialCommandParameterSpecified, ushort BootOptions, [XmlIgnore] bool BootOptionsSpecified,
            ushort OEMParameters, [XmlIgnore] bool OEMParametersSpecified)
        {
            object[] results = Invoke("RemoteControl", new object[] { Command, IanaOemNumber, SpecialCommand, SpecialCommandSpecified,
                SpecialCommandParameter, SpecialCommandParameterSpecified, BootOptions, BootOptionsSpecified, OEMParameters, OEMParametersSpecified });
            return (uint)results[0];
        }

        public void RemoteControlAsync(byte Command, uint IanaOemNumber, byte SpecialCommand, bool SpecialCommandSpecified,
            ushort SpecialCommandParameter, bool SpecialCommandParameterSpecified, ushort BootOptions, bool BootOptionsSpecified,
            ushort OEMParameters, bool OEMParametersSpecified)
        {
            if (remoteControlCompleted == null) remoteControlCompleted = OnRemoteControlCompleted;
            InvokeAsync("RemoteControl", new object[] { Command, IanaOemNumber, SpecialCommand, SpecialCommandSpecified,
                SpecialCommandParameter, SpecialCommandParameterSpecified, BootOptions, BootOptionsSpecified, OEMParameters, OEMParametersSpecified },
                remoteControlCompleted, null);
        }

        private void OnRemoteControlCompleted(object arg)
        {
            var args = (InvokeCompletedEventArgs)arg;
            RemoteControlCompleted?.Invoke(this, new RemoteControlCompletedEventArgs(args.Results, args.Error, args.Cancelled, args.UserState));
        }
    }

    /// <summary>Intel AMT status codes and their texts.</summary>
    public static class AMTConstants
    {
        public enum INTEL_PT_STATUS : uint
        {
            PT_STATUS_SUCCESS = 0,
            PT_STATUS_INTERNAL_ERROR = 1,
            PT_STATUS_NOT_PERMITTED = 16,
            PT_STATUS_INVALID_PARAMETER = 36,
            PT_STATUS_UNSUPPORTED_OEM_NUMBER = 2049,
            PT_STATUS_UNSUPPORTED_BOOT_OPTION = 2050,
            PT_STATUS_INVALID_COMMAND = 2051,
            PT_STATUS_INVALID_SPECIAL_COMMAND = 2052
        }

        public static string ConvertStatusToString(INTEL_PT_STATUS status)
        {
            return Enum.IsDefined(typeof(INTEL_PT_STATUS), status) ? status.ToString() : "PT_STATUS " + (uint)status;
        }
    }

    /// <summary>Settings of the Intel AMT tasks (AMTSupportConfig.xml).</summary>
    public partial class AMTSupportConfig : ConfigFile<AMTSupportConfig>
    {
        /// <summary>Retries of a SOAP call that failed with a WebException.</summary>
        public ushort MaxSoapRetries { get; set; } = 2;
    }
}
