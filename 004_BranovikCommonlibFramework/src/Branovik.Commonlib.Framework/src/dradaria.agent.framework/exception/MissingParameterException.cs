using System;
using System.Runtime.Serialization;

namespace dradaria.agent.framework.exception
{
    [Serializable]
    public class MissingParameterException : GenericException
    {
        public MissingParameterException() { }
        public MissingParameterException(string message) : base(message) { }
        public MissingParameterException(string message, Exception innerException) : base(message, innerException) { }
        protected MissingParameterException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
