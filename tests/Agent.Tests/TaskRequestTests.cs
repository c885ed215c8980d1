using System;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using Xunit;

namespace Agent.Tests
{
    public class TaskRequestTests
    {
        [Fact]
        public void ScanTaskRequestTakesModuleFromModuleMapAndScheduleAndThresholdsFromTaskConfig()
        {
            ServiceToDllMap.Instance.UpdateModuleMap(new[]
            {
                new T_MMS_Module { ServiceID = 1001, Filename = "TCPModule.dll", ClassName = "dradaria.agent.module.tcp.PING", SchedulerType = Keys.SCHEDULER_INTERVAL_BASED }
            });
            T_TaskConfig config = new T_TaskConfig
            {
                TaskID = 5,
                ServiceID = 1001,
                TargetURI = "127.0.0.1",
                LastState = 3,
                Parameter = new[]
                {
                    new T_ConfigValue { PKey = Keys.SCAN_INTERVAL, PValue = "2" },
                    new T_ConfigValue { PKey = " " + Keys.PACKET_SIZE + " ", PValue = " 64 " }
                },
                Threshold = new[]
                {
                    new T_ThresholdConfiguration
                    {
                        ScanDetailName = "RoundTrip", CookID = 1, MonitoringTypeOn = true, ProcessForState = true,
                        Thresholds = new[] { new T_ThresholdBasicConfiguration { State = 5, ValueLow = "0", ValueHigh = "100" } }
                    }
                }
            };

            DTORequest request = DTORequestBuilder.BuildRequest(config);

            Assert.Equal("TCPModule.dll", request.DLLName);
            Assert.Equal("dradaria.agent.module.tcp.PING", request.ImplementationClassName);
            Assert.Equal(120, request.getScanInterval());
            Assert.Equal("64", request.getTaskParameter()[Keys.PACKET_SIZE]);
            Assert.Equal("127.0.0.1", request.getTaskParameter()[Keys.TARGET_URI]);
            Assert.Equal(3, request.LastState);
            ThresholdParams thresholds = request.getThresholdParam("RoundTrip");
            Assert.Equal(100m, thresholds.ThresholdValues[0].valueHigh);
            Assert.Equal(5, thresholds.ThresholdValues[0].state);
        }

        [Theory]
        [InlineData(0, 1001, "h", 0, "Invalid task id")]
        [InlineData(5, 0, "h", 0, "Invalid service id")]
        [InlineData(5, 1001, "", 0, "Invalid TargetURI")]
        public void TaskConfigWithoutIdsOrTargetIsRefused(int taskId, int serviceId, string uri, int status, string message)
        {
            Exception e = Assert.Throws<Exception>(() => DTORequestBuilder.ValidateTaskParam(taskId, serviceId, uri, status));
            Assert.StartsWith(message, e.Message);
        }

        [Fact]
        public void DisabledTaskAndAssetJobsPassWithoutTargetOrTaskId()
        {
            DTORequestBuilder.ValidateTaskParam(5, 1001, "", 14);
            DTORequestBuilder.ValidateTaskParam(-2, 200, "127.0.0.1", 0);
        }
    }
}
