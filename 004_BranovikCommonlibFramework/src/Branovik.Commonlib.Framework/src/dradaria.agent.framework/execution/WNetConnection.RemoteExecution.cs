namespace dradaria.agent.framework
{
    public partial class WNetConnection
    {
        /// <summary>A connection to the administrative share of a drive on a host (\\host\C$ or \\host\ADMIN$).</summary>
        public WNetConnection(string userName, string password, string host, string drive)
            : this(userName, password, @"\\" + host + @"\" + drive)
        {
        }

        public bool Connected
        {
            get { return connected; }
        }
    }
}
