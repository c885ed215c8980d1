using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.asset;
using dradaria.agent.module.snmp.v3support;
using dradaria.agent.probe;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Org.Snmp.Snmp_pp;
using Xunit;

namespace Agent.Tests
{
    // Asset discovery scans 127.0.0.1 (Debian's snmpd answers SNMP v1/v2c there, community "public") and
    // 127.0.0.2 (no SNMP agent). .ci/run installs and starts snmpd.
    public class AssetDiscoveryTests
    {
        private static readonly IPAddress Local = IPAddress.Parse("127.0.0.1");
        private static readonly IPAddress NoAgent = IPAddress.Parse("127.0.0.2");

        static AssetDiscoveryTests()
        {
            DiscoveryConfig.Instance.NetBiosTimeOut = 200;
            DiscoveryConfig.Instance.PingTimeOut = 1000;
        }

        private static T_DiscoveryConfigProfile V1Profile(int timeoutMs)
        {
            return new T_DiscoveryConfigProfile
            {
                ID = 1, Name = "public v1", Type = "SNMP", Version = "1",
                Properties = new[]
                {
                    new T_KeyValuePair { Key = "SNMPCommunity", Value = "public" },
                    new T_KeyValuePair { Key = "SNMPPort", Value = "161" },
                    new T_KeyValuePair { Key = "SNMPRetry", Value = "0" },
                    new T_KeyValuePair { Key = "SNMPTimeOut", Value = timeoutMs.ToString() },
                }
            };
        }

        [Fact]
        public void AssetJobThroughTheModuleReportsPortsPingAndSnmpOfTheDevice()
        {
            TcpListener open = new TcpListener(Local, 0);
            open.Start();
            TcpListener closing = new TcpListener(Local, 0);
            closing.Start();
            int openPort = ((IPEndPoint)open.LocalEndpoint).Port;
            int closedPort = ((IPEndPoint)closing.LocalEndpoint).Port;
            closing.Stop();

            MemoryAppender report = new MemoryAppender();
            Hierarchy repository = (Hierarchy)log4net.LogManager.GetRepository();
            repository.Configured = true;
            Logger mgrLogger = (Logger)repository.GetLogger(typeof(NAAssetMgr).FullName);
            mgrLogger.Level = Level.Debug;
            mgrLogger.AddAppender(report);
            try
            {
                T_MMS_AssetJob job = new T_MMS_AssetJob
                {
                    AssetJobID = 4711, JobName = "Loopback", IPRange = "127.0.0.1-127.0.0.2", Netmask = "",
                    Recurring = false, ScanTime = "",
                    Ports = new[] { new T_DiscoverService { ServiceName = "test-open", Port = openPort }, new T_DiscoverService { ServiceName = "test-closed", Port = closedPort } },
                    MIBOIDs = new[] { new T_MIBOID { MIBOID = "1.3.6.1.2.1.1.6", Index = "0" } },
                    Properties = new[] { new T_KeyValuePair { Key = "SNMPEnabled", Value = "true" } },
                    SNMPConfigProfiles = new[] { V1Profile(1000) }
                };
                DTORequest request = DTORequestBuilder.BuildAssetDiscoRequest(job, "4711", 1);

                NBaseModule module = InstanceFactory.GetInstanceOfClass(request.DLLName, request.ImplementationClassName);
                Stopwatch clock = Stopwatch.StartNew();
                module.Execute(request);
                Assert.True(clock.Elapsed < TimeSpan.FromMinutes(1), "the job waited " + clock.Elapsed);

                string[] lines = report.GetEvents().Select(e => e.RenderedMessage).ToArray();
                Assert.Contains("Run: jobid(4711) name(Loopback) complete", lines);

                string[] local = ReportOf(lines, "127.0.0.1");
                Assert.Contains(local, l => l.Contains(".Port = " + openPort));
                Assert.DoesNotContain(local, l => l.Contains(".Port = " + closedPort));
                Assert.Contains(local, l => l.Contains(".ServiceName = ping"));
                Assert.Contains(local, l => l.StartsWith("  OperatingSystem[0].ReportedOS = Linux"));
                Assert.Contains(local, l => l.StartsWith("  MIBOID[0].Value = Test rack"));
                Assert.Contains(local, l => l.StartsWith("  Application[0].DisplayName = "));
                Assert.Contains(local, l => l.Contains("snmpdiscoveryresult[0].community = public"));

                // no SNMP agent on 127.0.0.2: found by ping
                string[] other = ReportOf(lines, "127.0.0.2");
                Assert.Contains(other, l => l.Contains(".ServiceName = ping"));
                Assert.DoesNotContain(other, l => l.Contains("snmpdiscoveryresult"));
            }
            finally
            {
                mgrLogger.RemoveAppender(report);
                open.Stop();
            }
        }

        /// <summary>The report lines NAAssetMgr logs for one device.</summary>
        private static string[] ReportOf(string[] lines, string ip)
        {
            int start = Array.IndexOf(lines, "*** Asset Discovery report for device " + ip + " ***");
            Assert.True(start >= 0, "no report for " + ip);
            return lines.Skip(start + 1).TakeWhile(l => !l.StartsWith("The current count of IP")).ToArray();
        }

        [Fact]
        public void IPParserExpandsRangesAndSubnetHosts()
        {
            NAIPParser parser = new NAIPParser();
            ArrayList ips;

            Assert.True(parser.Parse("10.0.0.254-10.0.1.1", null, out ips));
            Assert.Equal(new[] { "10.0.0.254", "10.0.0.255", "10.0.1.0", "10.0.1.1" }, ips.Cast<IPAddress>().Select(ip => ip.ToString()));

            Assert.True(parser.Parse("192.168.7.99", "255.255.255.248", out ips));
            Assert.Equal(new[] { "192.168.7.97", "192.168.7.98", "192.168.7.99", "192.168.7.100", "192.168.7.101", "192.168.7.102" },
                ips.Cast<IPAddress>().Select(ip => ip.ToString()));

            Assert.True(parser.Parse("127.0.0.1/31; 127.0.0.2", "", out ips));
            Assert.Equal(new[] { "127.0.0.0", "127.0.0.1" , "127.0.0.2" }, ips.Cast<IPAddress>().Select(ip => ip.ToString()));
        }

        [Fact]
        public void IPParserRefusesBadRangesAndMasks()
        {
            NAIPParser parser = new NAIPParser();
            ArrayList ips;
            Assert.False(parser.Parse("10.0.0.9-10.0.0.1", null, out ips));
            Assert.False(parser.Parse("10.0.0.1", "255.0.255.0", out ips));
            Assert.False(parser.Parse("10.0.0", null, out ips));
            Assert.False(parser.Parse("", null, out ips));
        }

        private static SnmpClientV3Support Client(string version)
        {
            SnmpConfigV3Support cfg = new SnmpConfigV3Support();
            cfg.SnmpVersion = version;
            cfg.V2V1.TargetUri = "127.0.0.1";
            cfg.V2V1.DefaultTimeout = 1000;
            return new SnmpClientV3Support(cfg);
        }

        [Fact]
        public void SnmpClientReadsValuesAndWalksColumnsOfSnmpd()
        {
            SnmpClientV3Support v2 = Client("2");
            Assert.Equal("snmpcheck-host", v2.snmpGet("1.3.6.1.2.1.1.5.0"));
            Assert.Equal("1.3.6.1.4.1.8072.3.2.10", v2.snmpGet("1.3.6.1.2.1.1.2.0"));

            ArrayList indexes;
            v2.getIndex("1.3.6.1.2.1.2.2.1.1", out indexes);     // ifIndex
            Assert.Contains("1", indexes.Cast<string>());
            Assert.Equal("1", v2.lookupTargetValue("1.3.6.1.2.1.2.2.1.2", v2.snmpGet("1.3.6.1.2.1.2.2.1.2.1")));

            // a missing object: v2c answers with an exception value, v1 with an error
            Assert.Equal("Org.Snmp.Snmp_pp.SnmpExceptionStatus", v2.snmpGet("1.3.6.1.2.1.1.99.0"));
            Assert.Throws<SnmpException>(() => Client("1").snmpGet("1.3.6.1.2.1.1.99.0"));
        }

        [Fact]
        public void SnmpProbeAnswersOnlyWhereAnAgentListens()
        {
            SnmpProperties properties = new SnmpProperties { validProperties = true, SNMPVersion = "2", SNMPCommunity = "public", SNMPPort = 161, SNMPRetry = 0, SNMPTimeout = 500 };
            Assert.True(new NASnmpProbe(Local, properties, new ArrayList()).InitialTest());
            Assert.False(new NASnmpProbe(NoAgent, properties, new ArrayList()).InitialTest());

            SnmpProperties v3 = new SnmpProperties { validProperties = true, SNMPVersion = "3" };
            v3.v3 = new SNMPV3Properties { snmpV3UserName = "u", snmpV3AuthType = "MD5", snmpV3EncryptionType = "NONE", snmpV3Port = 161, snmpV3Timeout = 500 };
            Assert.False(new NASnmpProbe(Local, v3, new ArrayList()).InitialTest());
        }

        [Fact]
        public void ScannerTriesTheProbesInOrderUntilOneFindsTheDevice()
        {
            Hashtable prop = new Hashtable { { "SNMPEnabled", "true" }, { "SNMPDiscoveryConfig", new List<SnmpDiscoveryConfig>() } };
            NAAssetScanner scanner = new NAAssetScanner(NoAgent, new T_DiscoverService[0], new ArrayList(), prop, "test", false);
            MethodInfo scanDevice = typeof(NAAssetScanner).GetMethod("ScanDevice", BindingFlags.Instance | BindingFlags.NonPublic);

            Assert.True((bool)scanDevice.Invoke(scanner, null));

            string history = (string)typeof(NAAssetScanner).GetField("m_history", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scanner);
            Assert.Equal("wmi_port amt_port Net_scan snmp_scan ping_scan", history.Trim());
        }
    }
}
