using System;
using log4net;
using log4net.Layout;

namespace dradaria.agent.framework
{
    /// <summary>The agent's logger: log4net underneath, with the trace levels the agent uses.</summary>
    public interface IAgentLog
    {
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }
        void Debug(object message);
        void Debug(object message, Exception e);
        void DebugFormat(string format, params object[] args);
        void Info(object message);
        void Info(object message, Exception e);
        void InfoFormat(string format, params object[] args);
        void Warn(object message);
        void Warn(object message, Exception e);
        void WarnFormat(string format, params object[] args);
        void Error(object message);
        void Error(object message, Exception e);
        void ErrorFormat(string format, params object[] args);
        void Fatal(object message);
        void Fatal(object message, Exception e);
        void Trace(object message);
        void TraceFormat(string format, params object[] args);
        void GlobalTrace(object message);
        void GlobalTraceFormat(string format, params object[] args);
        void RemoteControlGlobalTraceFormat(string format, params object[] args);
    }

    public class AgentLog : IAgentLog
    {
        private static readonly ILog GlobalTraceLog = LogManager.GetLogger("GlobalTrace");
        private readonly ILog log;

        public AgentLog(ILog log) : this(log, null, null) { }

        public AgentLog(ILog log, ILayout headerLayout, ILayout footerLayout)
        {
            this.log = log;
        }

        public ILog ILog { get { return log; } }
        public bool IsDebugEnabled { get { return log.IsDebugEnabled; } }
        public bool IsInfoEnabled { get { return log.IsInfoEnabled; } }
        public bool IsWarnEnabled { get { return log.IsWarnEnabled; } }
        public bool IsErrorEnabled { get { return log.IsErrorEnabled; } }
        public bool IsFatalEnabled { get { return log.IsFatalEnabled; } }
        public void Debug(object message) { log.Debug(message); }
        public void Debug(object message, Exception e) { log.Debug(message, e); }
        public void DebugFormat(string format, params object[] args) { log.DebugFormat(format, args); }
        public void Info(object message) { log.Info(message); }
        public void Info(object message, Exception e) { log.Info(message, e); }
        public void InfoFormat(string format, params object[] args) { log.InfoFormat(format, args); }
        public void Warn(object message) { log.Warn(message); }
        public void Warn(object message, Exception e) { log.Warn(message, e); }
        public void WarnFormat(string format, params object[] args) { log.WarnFormat(format, args); }
        public void Error(object message) { log.Error(message); }
        public void Error(object message, Exception e) { log.Error(message, e); }
        public void ErrorFormat(string format, params object[] args) { log.ErrorFormat(format, args); }
        public void Fatal(object message) { log.Fatal(message); }
        public void Fatal(object message, Exception e) { log.Fatal(message, e); }

        /// <summary>Trace lines go at debug level to the component's log.</summary>
        public void Trace(object message) { log.Debug(message); }
        public void TraceFormat(string format, params object[] args) { log.DebugFormat(format, args); }

        /// <summary>Global trace lines go to the "GlobalTrace" logger as well as this one.</summary>
        public void GlobalTrace(object message) { GlobalTraceFormat("{0}", message); }

        public void GlobalTraceFormat(string format, params object[] args)
        {
            log.InfoFormat(format, args);
            GlobalTraceLog.InfoFormat(log.Logger.Name + ": " + format, args);
        }

        public void RemoteControlGlobalTraceFormat(string format, params object[] args) { GlobalTraceFormat(format, args); }
    }
}
