using System;
using System.Diagnostics;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.ntr;
using dradaria.agent.framework.util;

namespace RemoteControl
{
    /// <summary>The agent's copy of the NTR Cloud client: downloaded into Temp\NTR\Cache, run from Temp\NTR
    /// (where NTRProcessLaunch starts it), its modules unpacked into the NTR folder.</summary>
    public class NTRInterface
    {
        public const string NTR_EXE_NAME = NTRProcessLaunch.NTR_EXE_NAME;
        private const int EXTRACT_TIMEOUT_MILLISECONDS = 5 * 60 * 1000;
        private readonly AgentLog logger;

        public NTRInterface(AgentLog logger)
        {
            this.logger = logger;
        }

        public string GetNTRDirectory()
        {
            return Path.Combine(Path.Combine(Utility.ApplianceBaseDirectory, "Temp"), "NTR");
        }

        public string GetNTRCacheDirectory()
        {
            return Path.Combine(GetNTRDirectory(), "Cache");
        }

        public string GetNtrPath()
        {
            return Path.Combine(GetNTRDirectory(), NTR_EXE_NAME);
        }

        public string GetNtrCachePath()
        {
            Directory.CreateDirectory(GetNTRCacheDirectory());
            return Path.Combine(GetNTRCacheDirectory(), NTR_EXE_NAME);
        }

        /// <summary>The file version of the downloaded client; false when there is none.</summary>
        public bool GetCurrentVersion(out Version version)
        {
            version = null;
            string path = Path.Combine(GetNTRCacheDirectory(), NTR_EXE_NAME);
            if (!File.Exists(path)) return false;
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            return true;
        }

        /// <summary>Unpacks the modules of the downloaded client into the NTR folder.</summary>
        public bool ExtractModules()
        {
            Version version;
            GetCurrentVersion(out version);
            return ExtractModules(version, GetNTRDirectory());
        }

        /// <summary>Runs the client with -extractmodules into the folder; true when it ends with exit code 0.</summary>
        public bool ExtractModules(Version version, string directory)
        {
            try
            {
                if (logger.IsInfoEnabled) logger.InfoFormat("Extracting the modules of NTR {0} into {1}", version, directory);
                ProcessReturnInfo result = ProcessUtil.ExecuteProcess(GetNtrPath(), "-extractmodules \"" + directory + "\"", EXTRACT_TIMEOUT_MILLISECONDS);
                if (result.ExitCode != 0 && logger.IsWarnEnabled) logger.WarnFormat("NTR module extraction ended with exit code {0}: {1}", result.ExitCode, result.StandardError);
                return result.ExitCode == 0;
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled) logger.Error("NTR module extraction failed", ex);
                return false;
            }
        }
    }
}
