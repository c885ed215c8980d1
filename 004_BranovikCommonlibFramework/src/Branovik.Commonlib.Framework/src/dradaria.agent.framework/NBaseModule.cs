namespace dradaria.agent.framework
{
    /// <summary>Base of every module class the controller loads by name and runs tasks on.</summary>
    public abstract partial class NBaseModule
    {
        /// <summary>Runs one task and returns its result (null when there is nothing to send).</summary>
        public abstract DTOResponse Execute(DTORequest request);

        /// <summary>Called when the task is removed from the agent: release what the module keeps for it.</summary>
        public virtual void CleanUp(DTORequest request)
        {
        }
    }
}
