using System;
using System.Net.Sockets;

using dradaria.agent.framework;

namespace dradaria.agent.probe
{
	public class NAMaxSockets
	{
		  //  calls the agent log by a shortened name, to reduce line length
      private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NAMaxSockets)), null, null);

   	  #region Public functions
      /// <summary>
      /// NAMaxSockets ctor
      /// </summary>
      public NAMaxSockets()
      {
          if (Logger.IsDebugEnabled) Logger.Debug("NAMaxSockets ctor");
      }

      //
      // Checks whether the machine can create the given number of sockets. Some machines can't 
      // create more than a certain number of sockets. Creating many sockets outside the agent can cause it to happen.
      //
      public Boolean DoMaxSockets(int socketCount)
      {
          Boolean lOperationStatus = false;
          // A negative count throws here, outside the try. A count of zero returns true.
          Socket[] lSocketList = new Socket[socketCount];
          
          try
          {
              for (int i = 0; i < socketCount; i++)
              {
                  // Sockets are only created, never connected, so only creation is tested.
                  lSocketList[i] = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
              }

              lOperationStatus = true;
          }
          catch (SocketException ex)
          {
              // Only SocketException is caught. Other exceptions still reach the caller once the
              // sockets are closed.
              Console.WriteLine("NAMaxSockets: {0} : {1}", ex.Message, ex.SocketErrorCode);
              lOperationStatus = false;
          }
          finally
          {
              // Runs on success and failure so no socket outlives the test. Entries after the
              // failing one stay null.
              for (int i = 0; i < socketCount; i++)
              {
                  if (lSocketList[i] != null)
                  {
                      lSocketList[i].Close();
                  }
              }
          }
          
          return lOperationStatus;
      }
      #endregion
	}
}
