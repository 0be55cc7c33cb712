/*
 * Drives CommonAGVJob, UpdateTaskAGV and SendTaskAGV through the registers of Plant's positive
 * AGV. Each test writes the AGV's side into the shared communicator, runs the code once and reads
 * back the task rows and the WCS's answer. The AGV is shared by every test, so Dispose clears its
 * registers after each one.
 */
using DORDEBEXWCS_Communicator;
using DORDEBEXWCS_ISystemRepository;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_Model.Models;
using Stubs;
using Xunit;

namespace GalviTix.Tests
{
    /// <summary>
    /// The AGV's feedback registers: signal, the WCS's interactive word, handshake, task id and
    /// subtype, as the AGVs of Plant name them.
    /// </summary>
    public class AgvFeedbackTests : IDisposable
    {
        private static readonly string[] Registers = { "DB1001.10", "DB1001.12", "DB1001.14", "DB1001.16", "DB1001.18", "DB1001.0", "DB1001.2" };
        private readonly BaseCommunicator _agv = Plant.PositiveAgv.Communicator;
        private readonly TestServices _services = new TestServices();

        public void Dispose()
        {
            foreach (var register in Registers)
            {
                // Four zero bytes per register leave signal, answer and handshake at 0 for the
                // next test.
                _agv.Write(register, new byte[4]);
            }
            _services.Dispose();
        }

        private ITaskRepository Tasks => _services.Get<ITaskRepository>();

        private int AddTask(int state, string source = "ZJXL-WLX002", string target = "ZJHXWLX001")
        {
            var taskNum = Random.Shared.Next(100000, 900000);
            Tasks.AddData(new Dt_Task { TaskNum = taskNum, TaskType = 100, TaskState = state, SourceAddress = source, TargetAddress = target, Roadway = "正极AGV", Barcode = "", CreateDate = DateTime.Now });
            return taskNum;
        }

        private void Feedback(int taskNum, ushort subType)
        {
            // Signal 1 as a ushort, then the task id as the text AGV-<taskNum> and the subtype;
            // the tests use 1 for pick-up and 4 for delete.
            _agv.Write<ushort>("DB1001.10", 1);
            _agv.Write("DB1001.16", $"AGV-{taskNum}");
            _agv.Write("DB1001.18", subType);
        }

        [Fact]
        public void AgvJob_PickUpFeedbackAdvancesTheTaskAndAcknowledges()
        {
            var taskNum = AddTask(230);
            Feedback(taskNum, 1);

            Plant.Run(_services.Job<CommonAGVJob>(), Plant.PositiveAgv);

            // Pick-up feedback on a task at 230 moves it to 240, and the WCS answers 1 in
            // DB1001.12.
            Assert.Equal(240, Tasks.QueryFirst(x => x.TaskNum == taskNum).TaskState);
            Assert.Equal(1, _agv.Read<ushort>("DB1001.12"));
        }

        [Fact]
        public void AgvJob_DeleteFeedbackBindsTheOvenAtTheMesAndKeepsAllOnAMesError()
        {
            var details = _services.Get<ITaskCZDetailsRepository>();
            var taskNum = AddTask(260);
            // The empty barcode makes the MES binding fail, as WmsStandIn does for an empty
            // barcode. So the first run must keep task and detail and leave the answer at 0.
            details.AddData(new DtCZTaskDetails { TaskEndAddress = "ZJHXWLX001", MaterialType = "正极", MaterialBarCode = "" });
            Feedback(taskNum, 4);
            Plant.Run(_services.Job<CommonAGVJob>(), Plant.PositiveAgv);
            Assert.NotNull(Tasks.QueryFirst(x => x.TaskNum == taskNum));
            Assert.Single(details.QueryData(x => true));
            Assert.Equal(0, _agv.Read<ushort>("DB1001.12"));

            var detail = details.QueryFirst(x => true);
            // With a barcode the binding succeeds: the task and its details are deleted and the
            // answer becomes 1.
            detail.MaterialBarCode = "B1";
            details.UpdateData(detail);
            Plant.Run(_services.Job<CommonAGVJob>(), Plant.PositiveAgv);
            Assert.Null(Tasks.QueryFirst(x => x.TaskNum == taskNum));
            Assert.Empty(details.QueryData(x => true));
            Assert.Equal(1, _agv.Read<ushort>("DB1001.12"));
        }

        [Fact]
        public void UpdateTask2_AdvancesOnIntRegisters()
        {
            var taskNum = AddTask(230);
            // The same flow as pick-up, but every register is written as an int and the task id as
            // a plain number, which UpdateTask2 must read.
            _agv.Write("DB1001.10", 1);
            _agv.Write("DB1001.12", 0);
            _agv.Write("DB1001.14", 0);
            _agv.Write("DB1001.16", taskNum);
            _agv.Write("DB1001.18", 1);

            new UpdateTaskAGV().UpdateTask2(Plant.PositiveAgv, Tasks);

            Assert.Equal(240, Tasks.QueryFirst(x => x.TaskNum == taskNum).TaskState);
            Assert.Equal(1, _agv.Read<int>("DB1001.12"));
        }

        [Fact]
        public void SendAGVTask_RecordsTheTaskOnceThroughSqlServerAndHandsItToTheAgv()
        {
            var taskNum = AddTask(200);
            // TdsServer serves the test database over SQL Server's TDS protocol on port 1433;
            // finally stops it even if a call throws.
            var sqlServer = new TdsServer(1433, _services.DatabasePath);
            sqlServer.Start();
            try
            {
                // Polls up to 200 times 50 ms, about 10 s, and returns without failing if the
                // condition never holds.
                void Until(Func<bool> condition)
                {
                    for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
                }
                // Plays the AGV's handshake on another thread: when DB1001.2 is 1 it answers 1 in
                // DB1001.0, and when DB1001.2 is back at 0 it clears DB1001.0.
                var agvPlayer = Task.Run(() =>
                {
                    Until(() => _agv.Read<short>("DB1001.2") == 1);
                    _agv.Write<short>("DB1001.0", 1);
                    Until(() => _agv.Read<short>("DB1001.2") == 0);
                    _agv.Write<short>("DB1001.0", 0);
                });

                // The call with no device comes first; together the two calls must leave exactly
                // one station row for the task.
                SendTaskAGV.SendAGVTask(null, Tasks);
                SendTaskAGV.SendAGVTask(Plant.PositiveAgv, Tasks);
                agvPlayer.Wait();
            }
            finally
            {
                sqlServer.Stop();
            }

            Assert.Equal(230, Tasks.QueryFirst(x => x.TaskNum == taskNum).TaskState);
            // The AGV gets the task as the text KH-<taskNum>, and the row keyed by the task number
            // holds 正极AGV in Area and Remark and the number itself in Location_state.
            Assert.Equal($"KH-{taskNum}", _agv.Read<string>("DB1000.0"));
            var row = Assert.Single(_services.Get<IDt_StationinfoRepository>().QueryData(x => x.StationCode == taskNum.ToString()));
            Assert.Equal(("正极AGV", "正极AGV", taskNum), (row.Area, row.Remark, row.Location_state));
        }
    }
}
