using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace SISRepository
{
    /// <summary>One file of the SIS catalog (GenericFiles.xml): where it is on the SIS and in the local repository, its version and digest.</summary>
    public class GenericFile
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Platform { get; set; }
        public Version Version { get; set; }
        /// <summary>Path of the file under the SIS URL and under the local GenericFiles folder.</summary>
        public string ResourcePath { get; set; }
        /// <summary>SHA1 of the file (hex).</summary>
        public string Checksum { get; set; }
        public long Size { get; set; }
        /// <summary>Where the file is (or will be) once downloaded.</summary>
        public string AssetLocation { get; set; }
    }

    /// <summary>The files of the catalog meant for agents of versions MinimumVersion to MaximumVersion.</summary>
    public class GenericFilesRange
    {
        private readonly List<GenericFile> files = new List<GenericFile>();

        public Version MinimumVersion { get; set; }
        public Version MaximumVersion { get; set; }

        public List<GenericFile> Files { get { return files; } }

        /// <summary>The file of that name (case-insensitive), or null.</summary>
        public GenericFile GenericFilesGet(string name)
        {
            return files.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace SISRepository.Xmls
{
    /// <summary>The SIS catalog GenericFiles.xml as downloaded into &lt;folder&gt;\GenericFiles:
    /// &lt;GenericFiles&gt;&lt;Range MinimumVersion= MaximumVersion=&gt;&lt;GenericFile Name= Type= Platform= Version= ResourcePath= Checksum= Size= /&gt;...</summary>
    public class GenericFilesXml
    {
        public const string FileName = "GenericFiles.xml";
        private readonly string folder;

        public GenericFilesXml(string folder)
        {
            this.folder = Path.Combine(folder, "GenericFiles");
        }

        public string FilePath { get { return Path.Combine(folder, FileName); } }

        /// <summary>The ranges of the catalog, or null when there is no catalog.</summary>
        public GenericFilesRange[] RangeGet()
        {
            if (!File.Exists(FilePath)) return null;
            XmlDocument doc = new XmlDocument();
            doc.Load(FilePath);
            List<GenericFilesRange> ranges = new List<GenericFilesRange>();
            foreach (XmlElement rangeElement in doc.DocumentElement.SelectNodes("Range"))
            {
                GenericFilesRange range = new GenericFilesRange
                {
                    MinimumVersion = new Version(rangeElement.GetAttribute("MinimumVersion")),
                    MaximumVersion = new Version(rangeElement.GetAttribute("MaximumVersion"))
                };
                foreach (XmlElement fileElement in rangeElement.SelectNodes("GenericFile"))
                {
                    string resourcePath = fileElement.GetAttribute("ResourcePath");
                    range.Files.Add(new GenericFile
                    {
                        Name = fileElement.GetAttribute("Name"),
                        Type = fileElement.GetAttribute("Type"),
                        Platform = fileElement.GetAttribute("Platform"),
                        Version = new Version(fileElement.GetAttribute("Version")),
                        ResourcePath = resourcePath,
                        Checksum = fileElement.GetAttribute("Checksum"),
                        Size = long.Parse(fileElement.GetAttribute("Size")),
                        AssetLocation = Path.Combine(folder, resourcePath)
                    });
                }
                ranges.Add(range);
            }
            return ranges.ToArray();
        }
    }
}
