using System;

namespace dradaria.agent.framework.exception
{
    /// <summary>A failure of an agent component that has no more specific exception type.</summary>
    public class GenericException : Exception
    {
        public GenericException(string message) : base(message) { }
    }
}
