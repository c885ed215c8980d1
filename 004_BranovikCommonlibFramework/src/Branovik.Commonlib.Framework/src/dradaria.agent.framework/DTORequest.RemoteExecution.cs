namespace dradaria.agent.framework
{
    public partial class DTORequest
    {
        /// <summary>Adds (or replaces) one entry of the task's parameter table.</summary>
        public void AddParameter(string key, object value)
        {
            getTaskParameter()[key] = value;
        }
    }
}
