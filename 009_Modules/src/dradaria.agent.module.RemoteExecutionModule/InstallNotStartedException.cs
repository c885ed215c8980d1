using System;
using System.Runtime.Serialization;

namespace dradaria.agent.module.RemoteExecutionModule
{
    [Serializable]
    public class InstallNotStartedException : Exception
    {
        public InstallNotStartedException() { }
        public InstallNotStartedException(string message) : base(message) { }
        public InstallNotStartedException(string message, Exception innerException) : base(message, innerException) { }
        protected InstallNotStartedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
