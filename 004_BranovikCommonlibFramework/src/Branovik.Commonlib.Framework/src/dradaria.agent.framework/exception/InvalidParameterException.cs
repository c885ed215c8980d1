using System;
using System.Runtime.Serialization;

namespace dradaria.agent.framework.exception
{
    [Serializable]
    public class InvalidParameterException : GenericException
    {
        public InvalidParameterException() { }
        public InvalidParameterException(string message) : base(message) { }
        public InvalidParameterException(string message, Exception innerException) : base(message, innerException) { }
        protected InvalidParameterException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
