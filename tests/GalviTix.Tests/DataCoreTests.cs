/*
 * Checks TaskEnumHelper's next-state lookup, the grouping of task types, and how a repository
 * handles rows that are already deleted.
 */
using DORDEBEXWCS_Common.TaskEnum;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_Model.Models;
using Xunit;

namespace GalviTix.Tests
{
    public class DataCoreTests
    {
        [Fact]
        public void NextNotCompletedStatus_FollowsTheAgvFlowAndStopsAtTheLast()
        {
            // Starting from Generate (200), each step asks for the next in-state; the flow reaches
            // 260, and the last step gives 260 again.
            var flow = new List<int> { (int)TaskStatusEnum.Generate };
            for (int i = 0; i < 5; i++)
            {
                flow.Add(TaskEnumHelper.GetNextNotCompletedStatus<TaskInStatusEnum>(flow[^1]));
            }
            Assert.Equal(new[] { 200, 230, 240, 250, 260, 260 }, flow);
            Assert.Equal((int)TaskOutStatusEnum.OutNew, TaskEnumHelper.GetNextNotCompletedStatus<TaskOutStatusEnum>(200));
            // A value that is not a member of the enum comes back unchanged.
            Assert.Equal(999, TaskEnumHelper.GetNextNotCompletedStatus<TaskOutStatusEnum>(999));
        }

        [Fact]
        public void TaskTypeGroup_ByHundreds()
        {
            // Boundaries checked: 99 and 400 give Other, 199 gives In, 200 gives Out and 399 gives
            // Move.
            Assert.Equal(TaskTypeGroup.Other, 99.GetTaskTypeGroup());
            Assert.Equal(TaskTypeGroup.In, 199.GetTaskTypeGroup());
            Assert.Equal(TaskTypeGroup.Out, 200.GetTaskTypeGroup());
            Assert.Equal(TaskTypeGroup.Move, 399.GetTaskTypeGroup());
            Assert.Equal(TaskTypeGroup.Other, 400.GetTaskTypeGroup());
        }

        [Fact]
        public void Repository_UpdateOrDeleteOfAGoneRow_ReturnsFalseAndLeavesNothingPending()
        {
            using var services = new TestServices();
            var orders = services.Get<ITaskCZRepository>();
            orders.AddData(new DtCZTask { TaskTaskID = "T1", TaskType = "正极" });
            var order = orders.QueryFirst(x => x.TaskTaskID == "T1");

            Assert.True(orders.DeleteData(order));
            Assert.False(orders.UpdateData(order));
            Assert.False(orders.DeleteData(order));
            Assert.False(orders.DeleteData(new List<DtCZTask> { order }));

            var tasks = services.Get<ITaskRepository>();
            // A later AddData through another repository of the same services still saves and
            // returns 1. So the failed update and deletes left nothing that breaks it, and T1
            // stays deleted.
            Assert.Equal(1, tasks.AddData(new Dt_Task { TaskNum = 1 }));
            Assert.Null(orders.QueryFirst(x => x.TaskTaskID == "T1"));
        }
    }
}
