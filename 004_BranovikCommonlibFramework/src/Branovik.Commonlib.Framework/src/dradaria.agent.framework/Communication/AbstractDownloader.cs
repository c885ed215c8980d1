using System;
using System.IO;
using System.Net;
using dradaria.agent.framework.Communication.DataStructures;
using dradaria.agent.framework.util;
using log4net;
using SISRepository;
using SISRepository.Xmls;

namespace dradaria.agent.framework.Communication
{
    /// <summary>Downloads the SIS catalog (GenericFiles.xml) and the files it lists from the SIS (ApplianceConfig.SISServerURL)
    /// into the local GenericFiles folder: the temp folder for RA agents, the repository folder otherwise.</summary>
    public class AbstractDownloader
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(AbstractDownloader)));
        private static readonly AbstractDownloader instance = new AbstractDownloader();
        private readonly object sync = new object();

        private AbstractDownloader() { }

        public static AbstractDownloader Instance { get { return instance; } }

        internal static string RepositoryFolder
        {
            get
            {
                return ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.RA
                    ? Utility.GetTempFolder()
                    : Utility.GetRepositoryFolder();
            }
        }

        private static string MetaFilePath
        {
            get { return Path.Combine(Path.Combine(Utility.GetCacheFolder(), "GenericFiles"), "GenericFiles.meta"); }
        }

        /// <summary>Downloads the catalog again when it is missing or the GenericFiles timestamp has changed since it was fetched.</summary>
        public void UpdateCatalogGenericFiles()
        {
            bool updated;
            UpdateCatalogGenericFilesNew(out updated);
        }

        /// <summary>True when a current catalog is there afterwards; updated says whether it was downloaded now.</summary>
        public bool UpdateCatalogGenericFilesNew(out bool updated)
        {
            updated = false;
            lock (sync)
            {
                string catalog = new GenericFilesXml(RepositoryFolder).FilePath;
                string timestamp = ApplianceConfig.Instance.GenericFilesTimestamp.ToString();
                if (File.Exists(catalog) && File.Exists(MetaFilePath) && File.ReadAllText(MetaFilePath).Trim() == timestamp)
                {
                    return true;
                }
                try
                {
                    Download(GenericFilesXml.FileName, catalog);
                    Directory.CreateDirectory(Path.GetDirectoryName(MetaFilePath));
                    File.WriteAllText(MetaFilePath, timestamp);
                    updated = true;
                    return true;
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled) logger.Error("Failed to download the SIS catalog " + GenericFilesXml.FileName, e);
                    return false;
                }
            }
        }

        /// <summary>Downloads the file unless a valid copy is there; throws when the download fails or does not verify.</summary>
        public void GetGenericFile(FileDescription fileDescription)
        {
            lock (sync)
            {
                if (fileDescription.IsValid) return;
                Download(fileDescription.ResourcePath, fileDescription.LocalPath);
                if (!fileDescription.IsValid)
                {
                    File.Delete(fileDescription.LocalPath);
                    throw new InvalidDataException("Downloaded file " + fileDescription.ResourcePath + " does not match its size and checksum");
                }
            }
        }

        private static void Download(string resourcePath, string localPath)
        {
            string sisUrl = ApplianceConfig.Instance.SISServerURL;
            if (string.IsNullOrEmpty(sisUrl)) throw new InvalidOperationException("No SIS URL configured");
            Uri uri = new Uri(new Uri(sisUrl.EndsWith("/") ? sisUrl : sisUrl + "/"), resourcePath.Replace('\\', '/'));
            if (logger.IsInfoEnabled) logger.InfoFormat("Downloading {0} to {1}", uri, localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            string temp = localPath + ".part";
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(uri, temp);
            }
            if (File.Exists(localPath)) File.Delete(localPath);
            File.Move(temp, localPath);
        }
    }

    /// <summary>A file of the SIS catalog found by its name, type and platform.</summary>
    public class GenericFileComponent
    {
        public FileDescription FileInfo { get; set; }
        public Version GenericFileVersion { get; set; }
    }

    /// <summary>Looks files up in the SIS catalog by name, type and platform.</summary>
    public class GenericFileContentHelper
    {
        private static readonly GenericFileContentHelper instance = new GenericFileContentHelper();

        private GenericFileContentHelper() { }

        public static GenericFileContentHelper Instance { get { return instance; } }

        /// <summary>The file of the catalog's range for this agent's version, or null when the catalog does not list it.</summary>
        public GenericFileComponent GetGenericFileComponent(string name, string type, string platform, IAgentLog logger)
        {
            GenericFilesRange[] ranges = new GenericFilesXml(AbstractDownloader.RepositoryFolder).RangeGet();
            if (ranges == null) return null;
            Version agentVersion = new Version(Utility.GetAssemblyVersion());
            foreach (GenericFilesRange range in ranges)
            {
                if (range.MinimumVersion > agentVersion || range.MaximumVersion < agentVersion) continue;
                GenericFile file = range.Files.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(f.Type, type, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(f.Platform, platform, StringComparison.OrdinalIgnoreCase));
                if (file != null)
                {
                    return new GenericFileComponent
                    {
                        FileInfo = new FileDescription(file.ResourcePath) { Checksum = file.Checksum, Size = (uint)file.Size, VerifySizeAndChecksum = true },
                        GenericFileVersion = file.Version
                    };
                }
            }
            if (logger != null && logger.IsWarnEnabled) logger.WarnFormat("{0} ({1}, {2}) is not in the SIS catalog", name, type, platform);
            return null;
        }
    }
}

namespace dradaria.agent.framework.Communication.DataStructures
{
    /// <summary>A file to download from the SIS: its path there, the local copy, and the size and SHA1 it must have.</summary>
    public class FileDescription
    {
        public FileDescription(string resourcePath)
        {
            ResourcePath = resourcePath;
        }

        public string ResourcePath { get; private set; }
        public string Checksum { get; set; }
        public uint Size { get; set; }
        public bool VerifySizeAndChecksum { get; set; }

        public string LocalPath
        {
            get { return Path.Combine(Path.Combine(AbstractDownloader.RepositoryFolder, "GenericFiles"), ResourcePath); }
        }

        /// <summary>The local copy is there and, when asked, has the size and checksum of the catalog.</summary>
        public bool IsValid
        {
            get
            {
                if (!File.Exists(LocalPath)) return false;
                if (!VerifySizeAndChecksum) return true;
                if (new FileInfo(LocalPath).Length != Size) return false;
                string digest = SHA1Helper.encodeFile(LocalPath, null);
                return digest != null && string.Equals(digest.Replace("-", ""), (Checksum ?? "").Replace("-", ""), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
