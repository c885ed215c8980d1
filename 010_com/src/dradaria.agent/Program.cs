using System.ServiceProcess;

namespace dradaria.agent                                           
{
    static class WSPLauncher
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			    { 
				    new WSPService() 
			    };
            // Blocks until the services stop; only works when started by the Service Control
            // Manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
