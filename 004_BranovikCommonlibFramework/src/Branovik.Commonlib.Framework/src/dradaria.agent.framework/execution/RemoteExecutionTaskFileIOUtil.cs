using System;
using System.IO;
using System.IO.Compression;

namespace dradaria.agent.framework
{
    /// <summary>File handling for execution results sent to the server.</summary>
    public partial class RemoteExecutionTaskFileIOUtil
    {
        private readonly IAgentLog logger;

        public RemoteExecutionTaskFileIOUtil(IAgentLog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The gzip-compressed bytes of the file's first uncompressedLimitSize bytes (the whole file when it is smaller).
        /// </summary>
        public byte[] CreateZipedOutputFileAsLimitedByteArray(string filePath, int uncompressedLimitSize)
        {
            using (FileStream source = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (MemoryStream compressed = new MemoryStream())
            {
                long length = Math.Min(source.Length, Math.Max(uncompressedLimitSize, 0));
                byte[] buffer = new byte[81920];
                using (GZipStream zip = new GZipStream(compressed, CompressionMode.Compress, true))
                {
                    long remaining = length;
                    while (remaining > 0)
                    {
                        int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                        if (read <= 0)
                        {
                            break;
                        }
                        zip.Write(buffer, 0, read);
                        remaining -= read;
                    }
                }

                if (logger != null && logger.IsDebugEnabled)
                {
                    logger.DebugFormat("RemoteExecutionTaskFileIOUtil: compressed {0} of {1} bytes of {2} to {3} bytes",
                        length, source.Length, filePath, compressed.Length);
                }
                return compressed.ToArray();
            }
        }
    }
}
