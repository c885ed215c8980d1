using System;
using System.Runtime.Serialization;

namespace dradaria.agent.framework.exception
{
    [Serializable]
    public class WMIAccessDenyException : GenericException
    {
        public WMIAccessDenyException() { }
        public WMIAccessDenyException(string message) : base(message) { }
        public WMIAccessDenyException(string message, Exception innerException) : base(message, innerException) { }
        protected WMIAccessDenyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
