using System;

namespace dradaria.agent.framework
{
    public partial class WNetConnection : IDisposable
    {
        /// <summary>Drops the share connection (the asset scanner's way of ending a connection).</summary>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
