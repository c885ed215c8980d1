namespace dradaria.agent.framework
{
    /// <summary>A file that a remote execution task downloads from the server (name, type, size and SHA1 digest).</summary>
    public class ExeFile
    {
        public ExeFile(string name, string type, long length, string digest)
        {
            Name = name;
            Type = type;
            Length = length;
            Digest = digest;
        }

        public string Name { get; private set; }
        public string Type { get; private set; }
        public long Length { get; private set; }
        public string Digest { get; private set; }
    }
}
