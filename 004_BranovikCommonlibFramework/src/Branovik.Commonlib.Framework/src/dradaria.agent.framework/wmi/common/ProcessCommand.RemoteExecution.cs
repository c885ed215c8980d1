namespace dradaria.agent.framework.wmi.common
{
    public partial class ProcessCommand
    {
        /// <summary>Starts the command line without waiting for it; returns Win32_Process.Create's ReturnValue.</summary>
        public uint CreateProcess(string commandLine, string currentDirectory)
        {
            return CreateProcess(commandLine, currentDirectory, false);
        }
    }
}
