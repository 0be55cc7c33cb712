/*
 * Sets up a shared test world for the whole process: a local web server and a PLC memory server,
 * the program's settings aimed at that web server, and two AGV devices in the global
 * Storage.Devices that talk to the PLC server. Setup.Start runs before any test code. Plant builds
 * its server and devices the first time a test touches it. Run runs a job the way Quartz would,
 * but directly on the test's thread. Tests run one at a time so none of them overlap on
 * Storage.Devices or the single PLC server.
 */
using System.Runtime.CompilerServices;
using DORDEBEXWCS_Communicator;
using DORDEBEXWCS_Core;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.DTO;
using Microsoft.Extensions.Configuration;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using Stubs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalviTix.Tests
{
    internal static class Setup
    {
        /// <summary>
        /// Before any test: the web stand-ins in this process, and the program's settings naming
        /// them.
        /// </summary>
        [ModuleInitializer]
        internal static void Start()
        {
            // Port 0 lets the OS pick a free port, and Urls.First() reads back the address
            // actually bound; .Result blocks because a module initializer cannot be async.
            var web = StandIns.StartWebAsync("http://127.0.0.1:0").Result.Urls.First();
            // This replaces AppSettings.Configuration as a whole; the WMS and MES addresses both
            // point at the same path on the local server.
            AppSettings.Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["AGVTaskGeneration"] = web + "/rcs/TaskGeneration",
                ["WMSAPIAddress"] = web + "/api/WMS/",
                ["MESAPIAddress"] = web + "/api/WMS/"
            }).Build();
        }
    }

    /// <summary>
    /// The PLC memory stand-in in this process, the two AGVs in Storage.Devices, and a job run as
    /// Quartz runs it, with the device as its JobParams.
    /// </summary>
    public static class Plant
    {
        /// <summary>
        /// Static fields are initialised in declaration order, so this must stay above the AGV
        /// fields: AddAgv calls Plc, which reads PlcPort from _plc, and _plc would still be null
        /// there if it came later.
        /// </summary>
        private static readonly PlcMemoryServer _plc = StartPlc();

        public static readonly AGV PositiveAgv = AddAgv("AGV01", "正极AGV");
        public static readonly AGV NegativeAgv = AddAgv("AGV02", "负极AGV");

        private static PlcMemoryServer StartPlc()
        {
            var server = new PlcMemoryServer(0);
            server.Start();
            return server;
        }

        public static int PlcPort => _plc.Port;

        /// <summary>
        /// Each call builds a new communicator on the loopback address at the server's port.
        /// </summary>
        public static BaseCommunicator Plc(string deviceCode) => new PlcCommunicator(deviceCode, "127.0.0.1", PlcPort);

        public static List<DeviceProDTO> Points(params (string Name, string Address, string Type)[] points)
        {
            return points.Select(x => new DeviceProDTO { DeviceProParamName = x.Name, DeviceProAddress = x.Address, DeviceDataType = x.Type }).ToList();
        }

        private static AGV AddAgv(string code, string name)
        {
            // Each AGV gets its own communicator built from its code, while both get an identical
            // point list.
            var agv = new AGV(code, name, Plc(code), Points(
                ("AGV车辆上线", "DB1001.0", "short"), ("AGV车检测信号1", "DB1001.2", "short"), ("AGV车检测信号2", "DB1001.4", "short"),
                ("AGV申请确认", "DB1001.6", "short"), ("AGV任务", "DB1000.0", "string"),
                ("AGVTaskSignalWCSFeedback", "DB1001.10", "ushort"), ("AGVTaskInteractiveWCSFeedback", "DB1001.12", "ushort"),
                ("TaskInteractiveFeedbackHandShake", "DB1001.14", "ushort"), ("TaskFeedbackAcquireID", "DB1001.16", "string"),
                ("TaskFeedbackSubType", "DB1001.18", "ushort")));
            // These devices stay in the global list for the life of the process, unlike the ones
            // StartTests removes.
            Storage.Devices.Add(agv);
            return agv;
        }

        public static void Run(IJob job, object jobParams)
        {
            // The job reads its device from the "JobParams" entry.
            var detail = JobBuilder.Create(job.GetType()).UsingJobData(new JobDataMap { { "JobParams", jobParams } }).Build();
            var trigger = (IOperableTrigger)TriggerBuilder.Create().StartNow().Build();
            // A null scheduler and the given job instance are passed in, so this very object runs;
            // Wait blocks until it finishes and rethrows any failure as an AggregateException.
            job.Execute(new JobExecutionContextImpl(null, new TriggerFiredBundle(detail, trigger, null, false, DateTimeOffset.Now, null, null, null), job)).Wait();
        }
    }
}
