using log4net;

namespace dradaria.agent.framework
{
    public abstract partial class NBaseModule
    {
        private AgentLog logger;

        /// <summary>The module's log, named after the module class.</summary>
        protected AgentLog Logger
        {
            get { return logger ?? (logger = new AgentLog(LogManager.GetLogger(GetType()))); }
        }
    }
}
