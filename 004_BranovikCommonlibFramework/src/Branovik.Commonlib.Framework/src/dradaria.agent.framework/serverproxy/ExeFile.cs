using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>A file of a remote execution task as the server describes it (name, type, length, MD5 digest).</summary>
    [Serializable]
    public class ExeFile
    {
        public ExeFile(string name, string fileType, long length, string digest)
        {
            Name = name;
            FileType = fileType;
            Length = length;
            Digest = digest;
        }

        public string Name { get; set; }
        public string FileType { get; set; }
        public long Length { get; set; }
        public string Digest { get; set; }
    }
}
