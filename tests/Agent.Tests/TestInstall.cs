using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.Tests
{
    /// <summary>An install folder of its own (bin, config, log) in which the service runs under mono-service.</summary>
    public sealed class TestInstall : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "wsp-test-" + Guid.NewGuid().ToString("N"));
        private Process process;

        public TestInstall()
        {
            CopyFolder(AppDomain.CurrentDomain.BaseDirectory, Bin);
            CopyFolder(Path.Combine(RepoRoot, "010_com", "config"), Config);
        }

        public string Bin { get { return Path.Combine(Root, "bin"); } }
        public string Config { get { return Path.Combine(Root, "config"); } }
        public string Log { get { return Path.Combine(Root, "log", "wsp.log"); } }

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Agent.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return dir;
            }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void WriteConfig(string name, string xml)
        {
            File.WriteAllText(Path.Combine(Config, name + ".xml"), xml);
        }

        public void Start(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono-service",
                "--debug -l:" + Path.Combine(Root, "wsp.lock") + " -d:" + Bin + " " + Path.Combine(Bin, "wsp.exe") + " " + string.Join(" ", args));
            info.UseShellExecute = false;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(info);
        }

        /// <summary>Stops the service as `kill` does (SIGTERM) and waits for it to end.</summary>
        public void Stop()
        {
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            Assert.True(process.WaitForExit(30000), "service did not stop");
        }

        public string WaitForLog(string text, int seconds = 30)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                string log = ReadLog();
                if (log.Contains(text)) return log;
                Thread.Sleep(200);
            }
            throw new TimeoutException("log never showed: " + text + "\n" + ReadLog());
        }

        public string ReadLog()
        {
            if (!File.Exists(Log)) return "";
            using (FileStream stream = new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited) process.Kill();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
