using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using dradaria.agent.framework.rpc;
using dradaria.agent.module.glfm;
using dradaria.agent.UpdateClient;
using PatchErrorCode;
using Xunit;

namespace Agent.Tests
{
    public class SmallPartsTests
    {
        [Fact]
        public void MD5HelperGivesUpperCaseHexDigest()
        {
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MD5Helper.encodeString("abc"));
        }

        [Fact]
        public void ErrorHandlerLooksUpWindowsUpdateCodesByHResult()
        {
            Assert.Equal("Operation failed for all the updates.", ErrorHandler.ErrorLookup(new Exception("Exception from HRESULT: 0x80240022")));
            Assert.True(string.IsNullOrEmpty(ErrorHandler.ErrorLookup("Exception from HRESULT: 0x8024FFFF")));
            Assert.True(string.IsNullOrEmpty(ErrorHandler.ErrorLookup("no code in this message")));
        }

        [Fact]
        public void RequestHeadersAreKeptPerThread()
        {
            RequestHeaderContext.SetHeader("SessionId", "main");
            Dictionary<string, string> otherThread = null;
            Thread thread = new Thread(() =>
            {
                RequestHeaderContext.SetHeader("SessionId", "other");
                otherThread = RequestHeaderContext.GetAllHeaders();
            });
            thread.Start();
            thread.Join();

            Assert.Equal("other", otherThread["SessionId"]);
            Assert.Equal("main", RequestHeaderContext.GetAllHeaders()["SessionId"]);
            RequestHeaderContext.RemoveHeader("SessionId");
            Assert.Empty(RequestHeaderContext.GetAllHeaders());
        }

        [Fact]
        public void CodeDropResultIsWrittenReadBackAndVerifiedBySha1()
        {
            string dropped = Path.GetTempFileName();
            File.WriteAllText(dropped, "module v2");
            CodeDropStats stats = new CodeDropStats();
            stats.CodeDropID = "drop-7";
            stats.CodeDroppedFiles.Add(new CodeDropFileStats { Location = dropped, Checksum = CodeDropStats.GetSHA1(dropped), Copied = true });
            stats.Status = CodeDropStats.CodeDropStatus.agentstopped;
            Assert.Equal(stats.CodeDropFileName, File.ReadAllText(stats.UploadTriggerFileName));
            stats.Save();
            File.Delete(stats.UploadTriggerFileName);

            CodeDropStats read = new CodeDropStats().ReadXML(stats.CodeDropFileName);

            Assert.False(File.Exists(read.UploadTriggerFileName));
            Assert.Equal(CodeDropStats.CodeDropStatus.agentstopped, read.Status);
            Assert.Equal("drop-7", read.CodeDropID);
            Assert.True(read.CodeDroppedFiles[0].Verify());
            File.AppendAllText(dropped, " changed");
            Assert.False(read.CodeDroppedFiles[0].Verify());
            Assert.Contains("Checksum Result:Failure", read.CodeDroppedFiles[0].Message);
            File.Delete(dropped);
        }
    }
}
