using System;
using System.CodeDom.Compiler;
using System.IO;
using dradaria.agent.framework;
using Microsoft.CSharp;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Builds the 64-bit launcher the 32-bit agent uses to start scripts natively on a 64-bit Windows: it takes the
    /// base64 of the launch file (then optionally user, domain and password to run it as), runs it and returns its exit code.
    /// </summary>
    public class Create64BitLauncher
    {
        public const string EXE = "Launcher64.exe";

        private const string SOURCE = @"
using System;
using System.Diagnostics;
using System.Text;
class Launcher64
{
    static int Main(string[] args)
    {
        if (args.Length < 1) return -1;
        string file = Encoding.UTF8.GetString(Convert.FromBase64String(args[0].Trim('""'))).Replace(@""\\"", @""\"");
        var psi = new ProcessStartInfo(""cmd.exe"", ""/c \"""" + file + ""\"""") { UseShellExecute = false };
        if (args.Length >= 3)
        {
            // user [domain] password: run it as that user
            psi.UserName = args[1];
            if (args.Length >= 4) psi.Domain = args[2];
            psi.Password = new System.Security.SecureString();
            foreach (char c in args[args.Length - 1]) psi.Password.AppendChar(c);
            psi.LoadUserProfile = true;
        }
        using (Process p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
    }
}";

        /// <summary>Compiles the launcher into the folder (the current folder when null) unless it is there already.</summary>
        public void Create64BitExe(string folder, IAgentLog logger)
        {
            string path = string.IsNullOrEmpty(folder) ? new FileInfo(EXE).FullName : Path.Combine(folder, EXE);
            if (File.Exists(path)) return;
            using (var provider = new CSharpCodeProvider())
            {
                var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = path, CompilerOptions = "/platform:x64 /optimize" };
                CompilerResults results = provider.CompileAssemblyFromSource(options, SOURCE);
                if (results.Errors.HasErrors)
                {
                    string errors = string.Join(Environment.NewLine, (object[])new System.Collections.ArrayList(results.Errors).ToArray());
                    if (logger != null && logger.IsErrorEnabled) logger.ErrorFormat("Create64BitExe: {0}", errors);
                    throw new InvalidOperationException("Could not build " + EXE + ": " + errors);
                }
            }
        }
    }
}
