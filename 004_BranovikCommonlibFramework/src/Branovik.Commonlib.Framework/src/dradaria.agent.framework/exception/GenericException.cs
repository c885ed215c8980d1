using System;
using System.Runtime.Serialization;

namespace dradaria.agent.framework.exception
{
    [Serializable]
    public class GenericException : Exception
    {
        public GenericException() { }
        public GenericException(string message) : base(message) { }
        public GenericException(string message, Exception innerException) : base(message, innerException) { }
        protected GenericException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
