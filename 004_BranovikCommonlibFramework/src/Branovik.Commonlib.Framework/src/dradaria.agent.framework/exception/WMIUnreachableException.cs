using System;
using System.Runtime.Serialization;

namespace dradaria.agent.framework.exception
{
    [Serializable]
    public class WMIUnreachableException : GenericException
    {
        public WMIUnreachableException() { }
        public WMIUnreachableException(string message) : base(message) { }
        public WMIUnreachableException(string message, Exception innerException) : base(message, innerException) { }
        protected WMIUnreachableException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
