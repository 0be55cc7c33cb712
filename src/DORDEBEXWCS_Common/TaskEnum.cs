/*
 * Task status and task type codes, each kind grouped by its own number band, plus two helpers over
 * them. GetNextNotCompletedStatus steps a status to the next larger value defined in an enum.
 * GetTaskTypeGroup maps a task type number to a group by its hundreds band.
 */
namespace DORDEBEXWCS_Common.TaskEnum
{
    public enum TaskStatusEnum
    {
        Generate = 200,
        WaitingForGeneralEmptyOutbound = 210,
        Executing = 220
    }

    public enum TaskInStatusEnum
    {
        LightningInventoryPallet = 10,
        LightningInventoryPallets = 20,
        InNew = 100,
        Line_InExecuting = 110,
        Line_InFinish = 120,
        SC_InExecuting = 130,
        SC_InFinish = 140,
        AGVStockLocationCompleted = 230,
        AGVTaskCompleted = 240,
        AGVDeviceTaskEnd = 250,
        AGVTaskFinish = 260
    }

    public enum TaskOutStatusEnum
    {
        OutNew = 300,
        SC_OutExecuting = 310,
        SC_OutFinish = 320,
        Line_OutExecuting = 330,
        Line_OutFinish = 340
    }

    public enum TaskTypeEnum
    {
        PalletInStock = 100
    }

    public enum TaskTypeGroup
    {
        In,
        Out,
        Move,
        Other
    }

    public static class TaskEnumHelper
    {
        /// <summary>
        /// The smallest value of T above the current status, else the current status.
        /// </summary>
        public static int GetNextNotCompletedStatus<T>(int current) where T : Enum
        {
            // Example with TaskOutStatusEnum: current 310 gives 320. Current 340 has no larger
            // value, so DefaultIfEmpty keeps 340 and Min returns it. Cast<int> needs the
            // underlying type of T to be int.
            return Enum.GetValues(typeof(T)).Cast<int>().Where(x => x > current).DefaultIfEmpty(current).Min();
        }

        /// <summary>
        /// 100-199 入库, 200-299 出库, 300-399 移库.
        /// </summary>
        public static TaskTypeGroup GetTaskTypeGroup(this int taskType)
        {
            // TaskTypeEnum.PalletInStock (100) falls in In, 250 gives Out, and 400 or a negative
            // number gives Other.
            return taskType switch
            {
                >= 100 and < 200 => TaskTypeGroup.In,
                >= 200 and < 300 => TaskTypeGroup.Out,
                >= 300 and < 400 => TaskTypeGroup.Move,
                _ => TaskTypeGroup.Other
            };
        }
    }
}
