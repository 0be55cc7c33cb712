/*
 * Tests CommonConveyorLineJob and CommonStackerCraneJob on one conveyor line, SSX01, and on cranes
 * laid out by DeviceJobTests.Crane. Each test seeds tasks, orders and routes in fresh TestServices
 * and sets device registers. It then runs a job or calls its handlers directly, and reads task
 * rows and registers back. Bits and values written on the shared line are reset in finally blocks
 * so later tests start from a clear line.
 */
using DORDEBEXWCS_Common.TaskEnum;
using DORDEBEXWCS_Core.DB;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.DTO;
using DORDEBEXWCS_QuartzJob.Models;
using DORDEBEXWCS_QuartzJob.StackerCrane;
using GalviTix.ConveyorLineJob;
using GalviTix.StackerCraneJob;
using Xunit;

namespace GalviTix.Tests
{
    public class ConveyorAndCraneTests
    {
        /// <summary>
        /// Static, so the line is built and added to Storage.Devices once per run, and every test
        /// of the class talks to the same communicator.
        /// </summary>
        private static readonly CommonConveyorLine Line = AddLine();

        /// <summary>
        /// The conveyor line SSX01 with the read and write points of its stations 1001 to 1008.
        /// </summary>
        private static CommonConveyorLine AddLine()
        {
            // Stations 1001 to 1008 each get one point per ConveyorLineDBName member at
            // DB1100.<station>.<member value>. Names ending in Barcode are strings and those
            // ending in InteractiveSignal are ushorts; the rest are ints.
            var points = Enumerable.Range(1001, 8).SelectMany(station => Enum.GetValues<ConveyorLineDBName>().Select(name => new DeviceProDTO
            {
                DeviceChildCode = station.ToString(),
                DeviceProParamName = name.ToString(),
                DeviceProAddress = $"DB1100.{station}.{(int)name}",
                DeviceDataType = name.ToString().EndsWith("Barcode") ? "string" : name.ToString().EndsWith("InteractiveSignal") ? "ushort" : "int"
            })).ToList();
            var line = new CommonConveyorLine("SSX01", "输送线", Plant.Plc("SSX01"), points);
            Storage.Devices.Add(line);
            return line;
        }

        private static void AddRoutes(TestServices services, params Dt_Router[] routes)
        {
            // Routes go straight through the DbContext, and SaveChanges writes them before any job
            // runs.
            var context = services.Get<WCSDbContext>();
            context.Dt_Router.AddRange(routes);
            context.SaveChanges();
        }

        private static Dt_Task Task(TestServices services, int taskNum) => services.Get<ITaskRepository>().QueryFirst(x => x.TaskNum == taskNum);

        [Fact]
        public void ConveyorLineJob_RequestBitCreatesOneTaskFromAWaitingOrder()
        {
            using var services = new TestServices();
            var orders = services.Get<ITaskCZRepository>();
            orders.AddData(new DtCZTask { TaskTaskID = "CZ1", TaskType = "正极", TaskStatus = "LightningInventoryPallet", TaskEndAddress = "ZJHXWLX001", TaskOrderNo = "PO1", TaskProductCode = "P1", TaskNumber = 2 });
            services.Get<ITaskCZDetailsRepository>().AddData(new DtCZTaskDetails { TaskTaskID = "CZ1", TaskEndAddress = "ZJHXWLX001" });
            services.Get<ITaskCZDetailsRepository>().AddData(new DtCZTaskDetails { TaskTaskID = "CZ0", TaskEndAddress = "ZJHXWLX001" });
            // The request bit stays set for both runs; Assert.Single below requires the second run
            // to make no second task from the same order.
            Line.Communicator.Write("DB1002.1493.0", true);
            try
            {
                Plant.Run(services.Job<CommonConveyorLineJob>(), Line);
                Plant.Run(services.Job<CommonConveyorLineJob>(), Line);
            }
            finally
            {
                Line.Communicator.Write("DB1002.1493.0", false);
            }

            var task = Assert.Single(services.Get<ITaskRepository>().QueryData(x => true));
            var order = orders.QueryFirst(x => x.TaskTaskID == "CZ1");
            // The task takes its pallet code from the product code, its remark from the order
            // number and WMSId from the order's Id, and one of the order's two units is counted as
            // finished.
            Assert.Equal(("ZJXL-WLX002", "ZJHXWLX001", "PO1", "P1", order.Id, "正极AGV", (int)TaskStatusEnum.Generate),
                (task.SourceAddress, task.TargetAddress, task.Remark, task.PalletCode, task.WMSId, task.Roadway, task.TaskState));
            Assert.Equal(1, order.TaskZJFinishNumber);
        }

        [Fact]
        public void ConveyorLineJob_PositiveEmptyPalletRequestReleasesTheEarliestWaitingTask()
        {
            using var services = new TestServices();
            var tasks = services.Get<ITaskRepository>();
            foreach (var (taskNum, source, minutes) in new[] { (1, "ZJXL-KPHLX001", 1), (2, "ZJXL-KPHLX001", 2), (3, "FJXL-KPHLX001", 3) })
            {
                tasks.AddData(new Dt_Task { TaskNum = taskNum, SourceAddress = source, TaskState = (int)TaskStatusEnum.WaitingForGeneralEmptyOutbound, CreateDate = DateTime.Now.AddMinutes(-minutes) });
            }
            Line.Communicator.Write("DB1002.1893.0", true);
            Line.Communicator.Write("DB1002.93.0", true);
            try
            {
                Plant.Run(services.Job<CommonConveyorLineJob>(), Line);
            }
            finally
            {
                Line.Communicator.Write("DB1002.1893.0", false);
                Line.Communicator.Write("DB1002.93.0", false);
            }

            // Only task 2 moves from 210 to 220, as the earliest waiting task of the positive
            // line; task 3 is older but starts at FJXL-KPHLX001 and stays.
            Assert.Equal(new[] { 210, 220, 210 }, new[] { 1, 2, 3 }.Select(x => Task(services, x).TaskState));
        }

        [Fact]
        public void ConveyorLine_InboundPalletThroughTheInHandlers()
        {
            using var services = new TestServices();
            // 1001 leads to 1002 and 1002 to 1003, both with NextPosi SC01, which becomes the
            // task's roadway.
            AddRoutes(services, new Dt_Router { StartPosi = "1001", NextPosi = "SC01", ChildPosi = "1002" },
                new Dt_Router { StartPosi = "1002", NextPosi = "SC01", ChildPosi = "1003" });
            var job = services.Job<CommonConveyorLineJob>();
            // Eight hex digits of a new Guid make the pallet code differ between runs, so the
            // lookup by pallet code finds this test's task.
            var pallet = "P" + Guid.NewGuid().ToString("N")[..8];

            // RequestInbound creates the task and writes back to station 1001 the barcode (.6),
            // next station 1002 (.7), the task number (.8) and the request's signal 3 (.5).
            job.RequestInbound(Line, new ConveyorLineTaskCommand { Barcode = pallet, InteractiveSignal = 3 }, "1001");
            var task = services.Get<ITaskRepository>().QueryFirst(x => x.PalletCode == pallet);
            Assert.Equal(("1001", "1002", "SC01", (int)TaskInStatusEnum.Line_InExecuting), (task.CurrentAddress, task.NextAddress, task.Roadway, task.TaskState));
            Assert.Equal(pallet, Line.Communicator.Read<string>("DB1100.1001.6"));
            Assert.Equal(1002, Line.Communicator.Read<int>("DB1100.1001.7"));
            Assert.Equal(task.TaskNum, Line.Communicator.Read<int>("DB1100.1001.8"));
            Assert.Equal(3, Line.Communicator.Read<ushort>("DB1100.1001.5"));

            // At 1002 the handler writes 1003, found through the second route.
            job.RequestInNextAddress(Line, new ConveyorLineTaskCommand { TaskNum = task.TaskNum, InteractiveSignal = 4 }, "1002");
            Assert.Equal(1003, Line.Communicator.Read<int>("DB1100.1002.7"));

            // A non-zero signal is set at 1003 so the assert can show that the finish handler
            // clears it to 0.
            Line.Communicator.Write<ushort>("DB1100.1003.5", 9);
            job.ConveyorLineInFinish(Line, new ConveyorLineTaskCommand { TaskNum = task.TaskNum }, "1003");
            task = Task(services, task.TaskNum);
            Assert.Equal(0, Line.Communicator.Read<ushort>("DB1100.1003.5"));
            Assert.Equal(((int)TaskInStatusEnum.Line_InFinish, "1003"), (task.TaskState, task.CurrentAddress));
            // NextAddress becomes a location of the row-column-layer form that WmsStandIn hands
            // out, such as 1-1-1.
            Assert.Matches(@"^\d+-\d+-\d+$", task.NextAddress);
        }

        [Fact]
        public void ConveyorLine_OutboundPalletThroughTheOutHandlers()
        {
            using var services = new TestServices();
            AddRoutes(services, new Dt_Router { StartPosi = "1006", NextPosi = "1007", ChildPosi = "1007" });
            // Task 7 is outbound (type 200), has left the crane at 1005 and has 1006 next.
            services.Get<ITaskRepository>().AddData(new Dt_Task { TaskNum = 7, TaskType = 200, PalletCode = "O7", TaskState = (int)TaskOutStatusEnum.SC_OutFinish, CurrentAddress = "1005", NextAddress = "1006", TargetAddress = "1007" });
            var job = services.Job<CommonConveyorLineJob>();

            // The command carries no task number, yet task 7 must be advanced and its next station
            // 1006 written at 1005.
            job.RequestOutbound(Line, new ConveyorLineTaskCommand { InteractiveSignal = 1 }, "1005");
            Assert.Equal(1006, Line.Communicator.Read<int>("DB1100.1005.7"));
            Assert.Equal((int)TaskOutStatusEnum.Line_OutExecuting, Task(services, 7).TaskState);

            // 1007 comes from the route that starts at 1006.
            job.RequestOutNextAddress(Line, new ConveyorLineTaskCommand { TaskNum = 7 }, "1006");
            Assert.Equal(1007, Line.Communicator.Read<int>("DB1100.1006.7"));

            job.ConveyorLineOutFinish(Line, new ConveyorLineTaskCommand { TaskNum = 7 }, "1007");
            Assert.Equal(((int)TaskOutStatusEnum.Line_OutFinish, "1007"), (Task(services, 7).TaskState, Task(services, 7).CurrentAddress));
        }

        private static CommonStackerCrane ReadyCrane(string code)
        {
            var crane = DeviceJobTests.Crane(code);
            // Sets the auto-status point DB3.0 to 1 and the work-status point DB3.4 to 0 of the
            // layout in DeviceJobTests.Crane.
            crane.Communicator.Write<short>("DB3.0", 1);
            crane.Communicator.Write<short>("DB3.4", 0);
            return crane;
        }

        [Fact]
        public void StackerCraneJob_SendsTheInboundTaskAndRecordsItsCompletionOnce()
        {
            using var services = new TestServices();
            // The route from 1003 gives the start row, column and layer 1, 2 and 3 for the crane.
            AddRoutes(services, new Dt_Router { StartPosi = "1003", NextPosi = "SC11", SrmRow = 1, SrmColumn = 2, SrmLayer = 3 });
            services.Get<ITaskRepository>().AddData(new Dt_Task { TaskNum = 5, TaskType = 100, PalletCode = "P5", Roadway = "SC11", TaskState = (int)TaskInStatusEnum.Line_InFinish, CurrentAddress = "1003", NextAddress = "2-15-3", TargetAddress = "2-15-3" });
            var crane = ReadyCrane("SC11");
            crane.LastTaskType = 100;

            Plant.Run(services.Job<CommonStackerCraneJob>(), crane);
            // The start comes from the route (1, 2, 3) and the end from splitting the target
            // 2-15-3, giving 1, 2, 3, 2, 15, 3.
            var written = new[] { StackerCraneDBName.StartRow, StackerCraneDBName.StartColumn, StackerCraneDBName.StartLayer, StackerCraneDBName.EndRow, StackerCraneDBName.EndColumn, StackerCraneDBName.EndLayer }
                .Select(x => crane.GetValue<StackerCraneDBName, short>(x));
            Assert.Equal(new short[] { 1, 2, 3, 2, 15, 3 }, written);
            Assert.Equal(5, crane.GetValue<StackerCraneDBName, int>(StackerCraneDBName.TaskNum));
            Assert.Equal((int)TaskInStatusEnum.SC_InExecuting, Task(services, 5).TaskState);

            // Work status 2 with current task number 5 is taken as the crane's completion; the job
            // records SC_InFinish and writes 5 into WorkType.
            crane.Communicator.Write<short>("DB3.4", 2);
            crane.SetValue(StackerCraneDBName.CurrentTaskNum, 5);
            Plant.Run(services.Job<CommonStackerCraneJob>(), crane);
            Assert.Equal((int)TaskInStatusEnum.SC_InFinish, Task(services, 5).TaskState);
            Assert.Equal(5, crane.GetValue<StackerCraneDBName, short>(StackerCraneDBName.WorkType));

            // Running again with the same registers after setting the task back must not record
            // the completion a second time.
            var task = Task(services, 5);
            task.TaskState = (int)TaskInStatusEnum.SC_InExecuting;
            services.Get<ITaskRepository>().UpdateData(task);
            Plant.Run(services.Job<CommonStackerCraneJob>(), crane);
            Assert.Equal((int)TaskInStatusEnum.SC_InExecuting, Task(services, 5).TaskState);
        }

        [Fact]
        public void StackerCraneJob_TargetThatIsNoLocationIsReportedAndNothingSent()
        {
            using var services = new TestServices();
            AddRoutes(services, new Dt_Router { StartPosi = "1003", NextPosi = "SC12", SrmRow = 1, SrmColumn = 2, SrmLayer = 3 });
            // NextAddress 2-15 has two parts, not three.
            services.Get<ITaskRepository>().AddData(new Dt_Task { TaskNum = 6, TaskType = 100, Roadway = "SC12", TaskState = (int)TaskInStatusEnum.Line_InFinish, CurrentAddress = "1003", NextAddress = "2-15" });
            var crane = ReadyCrane("SC12");

            Plant.Run(services.Job<CommonStackerCraneJob>(), crane);

            // The address shows up in ExceptionMessage, the state stays Line_InFinish and TaskNum
            // stays 0, so nothing reached the crane.
            Assert.Contains("2-15", Task(services, 6).ExceptionMessage);
            Assert.Equal((int)TaskInStatusEnum.Line_InFinish, Task(services, 6).TaskState);
            Assert.Equal(0, crane.GetValue<StackerCraneDBName, int>(StackerCraneDBName.TaskNum));
        }

        [Fact]
        public void StackerCraneJob_OccupiedOutboundStationMakesTheCraneTakeAnotherTask()
        {
            using var services = new TestServices();
            // The outbound route leads from crane SC13 to station 1008 of SSX01, the shared line;
            // the second route serves the inbound task.
            AddRoutes(services, new Dt_Router { StartPosi = "SC13", NextPosi = "1008", ChildPosi = "1008", ChildPosiDeviceCode = "SSX01", SrmRow = 1, SrmColumn = 1, SrmLayer = 1 },
                new Dt_Router { StartPosi = "1003", NextPosi = "SC13", SrmRow = 1, SrmColumn = 2, SrmLayer = 3 });
            var tasks = services.Get<ITaskRepository>();
            // Outbound task 8 is a minute older than inbound task 9.
            tasks.AddData(new Dt_Task { TaskNum = 8, TaskType = 200, Roadway = "SC13", TaskState = (int)TaskOutStatusEnum.OutNew, CurrentAddress = "1-4-1", NextAddress = "1008", TargetAddress = "1008", CreateDate = DateTime.Now.AddMinutes(-1) });
            tasks.AddData(new Dt_Task { TaskNum = 9, TaskType = 100, Roadway = "SC13", TaskState = (int)TaskInStatusEnum.Line_InFinish, CurrentAddress = "1003", NextAddress = "1-5-1", CreateDate = DateTime.Now });
            var crane = ReadyCrane("SC13");
            // A non-zero value at point 3 of station 1008 is what the test treats as occupied;
            // finally resets it because the line is shared.
            Line.Communicator.Write("DB1100.1008.3", 77);
            try
            {
                Plant.Run(services.Job<CommonStackerCraneJob>(), crane);
            }
            finally
            {
                Line.Communicator.Write("DB1100.1008.3", 0);
            }

            // The crane gets task 9, and task 8 stays OutNew.
            Assert.Equal(9, crane.GetValue<StackerCraneDBName, int>(StackerCraneDBName.TaskNum));
            Assert.Equal((int)TaskOutStatusEnum.OutNew, Task(services, 8).TaskState);
        }
    }
}
