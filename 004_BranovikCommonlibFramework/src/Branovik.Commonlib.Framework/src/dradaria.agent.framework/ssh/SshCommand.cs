using System;

namespace dradaria.agent.framework.ssh
{
    /// <summary>One command run over an SshClient session: its standard output, standard error and exit status.</summary>
    public class SshCommand
    {
        private readonly Renci.SshNet.SshCommand command;

        internal SshCommand(Renci.SshNet.SshCommand command)
        {
            this.command = command;
        }

        /// <summary>How long Execute waits for the command (SshOperationTimeoutException past it); no limit unless set.</summary>
        public TimeSpan CommandTimeout
        {
            get { return command.CommandTimeout; }
            set { command.CommandTimeout = value; }
        }

        public string Result
        {
            get { return command.Result; }
        }

        public string Error
        {
            get { return command.Error; }
        }

        public int ExitStatus
        {
            get { return command.ExitStatus; }
        }

        public string Execute()
        {
            return command.Execute();
        }
    }
}
