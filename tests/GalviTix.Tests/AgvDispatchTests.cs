/*
 * Runs CommonAGVJob once per step against Plant's positive AGV and reads task and station rows
 * back from the repositories. The tests cover dispatch of new tasks by age and line, and how the
 * empty-pallet task of line ZJXL-KPHLX001 gets two free racks of its area. The last test calls the
 * MES binding directly.
 */
using DORDEBEXWCS_ISystemRepository;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_Model.Models;
using Xunit;

namespace GalviTix.Tests
{
    public class AgvDispatchTests
    {
        /// <summary>
        /// CreateDate lies minutesAgo in the past, so a test can fix which task is the oldest;
        /// every task made here has TaskType 100.
        /// </summary>
        private static Dt_Task NewTask(int taskNum, int state, string source, string target, int minutesAgo) => new Dt_Task
        {
            TaskNum = taskNum, TaskType = 100, TaskState = state, SourceAddress = source, TargetAddress = target, CreateDate = DateTime.Now.AddMinutes(-minutesAgo)
        };

        [Fact]
        public void AgvJob_PostsTheOldestNewTaskAndKeepsARefusedOne()
        {
            using var services = new TestServices();
            var tasks = services.Get<ITaskRepository>();
            var taskNum = Random.Shared.Next(100000, 900000);
            // The positive-line task is older by one minute; the second, from the FJXL side, must
            // stay at 200 when the positive AGV is run.
            tasks.AddData(NewTask(taskNum, 200, "ZJXL-WLX002", "ZJHXWLX001", 2));
            tasks.AddData(NewTask(taskNum + 1, 200, "FJXL-WLX002", "FJHXWLX001", 1));

            Plant.Run(services.Job<CommonAGVJob>(), Plant.PositiveAgv);
            var first = tasks.QueryFirst(x => x.TaskNum == taskNum);
            Assert.Equal(230, first.TaskState);
            Assert.NotNull(first.Dispatchertime);
            Assert.Equal(200, tasks.QueryFirst(x => x.TaskNum == taskNum + 1).TaskState);

            // Putting the dispatched task back to 200 and running again must leave it at 200; the
            // test name calls this keeping a refused task.
            first.TaskState = 200;
            tasks.UpdateData(first);
            Plant.Run(services.Job<CommonAGVJob>(), Plant.PositiveAgv);
            Assert.Equal(200, tasks.QueryFirst(x => x.TaskNum == taskNum).TaskState);
        }

        /// <summary>
        /// The empty-pallet line's station, and free racks R1 and R2 of its area and one of another.
        /// </summary>
        private static TestServices WithRacks(int freeRacks)
        {
            var services = new TestServices();
            var stations = services.Get<IDt_StationinfoRepository>();
            stations.AddData(new Dt_Stationinfo { StationCode = "ZJXL-KPHLX001", Area = "A区", Remark = "正极", Enable = true, Location_state = 1 });
            // R1 to Rn share area A区 and remark 正极 with the line's station; R9 is enabled but lies
            // in area B区, and the tests expect it to stay at 0.
            for (int i = 1; i <= freeRacks; i++)
            {
                stations.AddData(new Dt_Stationinfo { StationCode = $"R{i}", Area = "A区", Remark = "正极", Enable = true });
            }
            stations.AddData(new Dt_Stationinfo { StationCode = "R9", Area = "B区", Remark = "正极", Enable = true });
            services.Get<ITaskRepository>().AddData(NewTask(1, 220, "ZJXL-KPHLX001", "WaitBind", 1));
            return services;
        }

        /// <summary>
        /// Ordinal order gives R1, R2 and then R9, so with two racks the array is R1, R2, R9; the R
        /// prefix leaves the line's station out.
        /// </summary>
        private static int[] RackStates(TestServices services) => services.Get<IDt_StationinfoRepository>().QueryData(x => x.StationCode.StartsWith("R")).OrderBy(x => x.StationCode).Select(x => x.Location_state).ToArray();

        [Fact]
        public void AgvJob_GivesAnEmptyPalletTaskTwoFreeRacksOfItsArea()
        {
            using var services = WithRacks(2);
            Plant.Run(services.Job<CommonAGVJob>(), Plant.PositiveAgv);

            var task = services.Get<ITaskRepository>().QueryFirst(x => x.TaskNum == 1);
            // Both racks are written joined by || into target and next address, the task turns to
            // type 32 and state 200, and R1 and R2 go to state 1 while R9 stays 0.
            Assert.Equal(("R1||R2", "R1||R2", 32, 200), (task.TargetAddress, task.NextAddress, task.TaskType, task.TaskState));
            Assert.Equal(new[] { 1, 1, 0 }, RackStates(services));
        }

        [Fact]
        public void AgvJob_WithoutTwoUsableRacksChangesNothing()
        {
            using (var services = WithRacks(1))
            {
                Plant.Run(services.Job<CommonAGVJob>(), Plant.PositiveAgv);
                Assert.Equal(220, services.Get<ITaskRepository>().QueryFirst(x => x.TaskNum == 1).TaskState);
                Assert.Equal(new[] { 0, 0 }, RackStates(services));
            }
            using (var services = WithRacks(2))
            {
                // Two racks exist here, but a task in state 250 starts at R2, and the test expects
                // R2 then not to count, so again nothing changes.
                services.Get<ITaskRepository>().AddData(NewTask(2, 250, "R2", "FJHXWLX001", 5));
                Plant.Run(services.Job<CommonAGVJob>(), Plant.PositiveAgv);
                Assert.Equal(220, services.Get<ITaskRepository>().QueryFirst(x => x.TaskNum == 1).TaskState);
                Assert.Equal(new[] { 0, 0, 0 }, RackStates(services));
            }
        }

        [Fact]
        public void BakingFeedingBinding_BindsMaterialsAndRefusesAnEmptyBarcode()
        {
            // 1000 is the success code, as WmsStandIn answers it; an empty barcode must give any
            // other code and a non-empty message.
            var bound = MESAPIInvoke.BakingFeedingBinding("ZJHXWLX001", new List<BakingClass> { new BakingClass { MaterialType = "正极", BarCode = "B1" } });
            Assert.Equal(1000, bound.Code);

            var refused = MESAPIInvoke.BakingFeedingBinding("ZJHXWLX001", new List<BakingClass> { new BakingClass { MaterialType = "正极", BarCode = "" } });
            Assert.NotEqual(1000, refused.Code);
            Assert.False(string.IsNullOrEmpty(refused.Message));
        }
    }
}
