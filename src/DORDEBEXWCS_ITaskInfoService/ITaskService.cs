/*
 * Contracts for task handling. ITaskService covers task numbering, status changes, lookups by
 * crane, conveyor and station, position updates and a WMS task request. ITaskExecuteDetailService
 * declares no members.
 */
using DORDEBEXWCS_Core;
using DORDEBEXWCS_Model.Models;

namespace DORDEBEXWCS_ITaskInfoService
{
    public interface ITaskService
    {
        int GetTaskNum();
        bool UpdateData(Dt_Task task);
        void UpdateTaskExceptionMessage(int taskNum, string message);
        Dt_Task UpdateTaskStatusToNext(Dt_Task task);
        Dt_Task UpdateTaskStatusToNext(int taskNum);
        Dt_Task StackCraneTaskCompleted(int taskNum);
        Dt_Task QueryStackerCraneTask(string stackerCraneCode);
        Dt_Task QueryStackerCraneInTask(string stackerCraneCode);
        Dt_Task QueryStackerCraneOutTask(string stackerCraneCode);
        List<Dt_Task> QueryStackerCraneOutTasks(string stackerCraneCode, List<string> stations);
        Dt_Task QueryConveyorLineTask(string deviceCode, string childDeviceCode);
        Dt_Task QueryExecutingConveyorLineTask(int taskNum, string childDeviceCode);
        Dt_Task UpdatePosition(int taskNum, string currentAddress);
        /// <summary>
        /// This is the only member that returns WebResponseContent, so its result carries a status
        /// and message rather than a task.
        /// </summary>
        WebResponseContent RequestWMSTask(string palletCode, string station);
    }

    /// <summary>
    /// 任务执行明细
    /// </summary>
    public interface ITaskExecuteDetailService
    {
    }
}
