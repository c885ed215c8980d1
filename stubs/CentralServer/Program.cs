// Stand-in for the central server, written for this project: starts CentralServer (see CentralServer.cs).
using System;
using System.IO;
using System.Threading;

namespace dradaria.agent.stubs
{
    public static class Program
    {
        /// <summary>CentralServer.exe [data folder] [port]: the data folder defaults to "data" beside the exe, the port to 10080.</summary>
        public static void Main(string[] args)
        {
            string dataFolder = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            int port = args.Length > 1 ? int.Parse(args[1]) : 10080;
            new CentralServer(dataFolder, port).Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
