/*
 * Moves warehouse transport tasks (Dt_Task) through their states. Inbound tasks are created from a
 * WMS reply, cranes and conveyor stations query the tasks ready for them, and progress reports
 * advance TaskState, CurrentAddress and NextAddress. Each change loads the task by number, edits
 * it and saves it with UpdateData before returning it. The router service supplies the next
 * station, and TargetAddress is the fallback when it finds none.
 */
using DORDEBEXWCS_Common.TaskEnum;
using DORDEBEXWCS_Core;
using DORDEBEXWCS_Core.Helper;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_ITaskInfoService;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORDEBEXWCS_TaskInfoService
{
    public class TaskExecuteDetailService : ITaskExecuteDetailService
    {
    }

    public class TaskService : ITaskService
    {
        private readonly ITaskRepository _taskRepository;
        private readonly IRouterService _routerService;

        public TaskService(ITaskRepository taskRepository, IRouterService routerService)
        {
            _taskRepository = taskRepository;
            _routerService = routerService;
        }

        /// <summary>
        /// The next number is the highest stored TaskNum plus one, so tasks 5 and 9 give 10; with
        /// no tasks, DefaultIfEmpty yields 0 and the first number is 1.
        /// </summary>
        public int GetTaskNum() => _taskRepository.QueryData(x => true).Select(x => x.TaskNum).DefaultIfEmpty(0).Max() + 1;

        public bool UpdateData(Dt_Task task) => _taskRepository.UpdateData(task);

        public void UpdateTaskExceptionMessage(int taskNum, string message)
        {
            var task = _taskRepository.QueryFirst(x => x.TaskNum == taskNum);
            if (task != null)
            {
                task.ExceptionMessage = message;
                _taskRepository.UpdateData(task);
            }
        }

        /// <summary>
        /// Moves the task to the next status of its group. At the end of the line an inbound task
        /// moves on to its target, an outbound one to the station it reached.
        /// </summary>
        public Dt_Task UpdateTaskStatusToNext(Dt_Task task)
        {
            // Inbound tasks step through TaskInStatusEnum; every group other than In and Other,
            // relocation included, steps through TaskOutStatusEnum, and Other keeps its state.
            var group = task.TaskType.GetTaskTypeGroup();
            if (group == TaskTypeGroup.In)
            {
                task.TaskState = TaskEnumHelper.GetNextNotCompletedStatus<TaskInStatusEnum>(task.TaskState);
                // Line_InFinish ends the conveyor leg: the task stands at its NextAddress and
                // heads for TargetAddress, and CraneTasks now offers it to the crane of its
                // Roadway.
                if (task.TaskState == (int)TaskInStatusEnum.Line_InFinish)
                {
                    task.CurrentAddress = task.NextAddress;
                    task.NextAddress = task.TargetAddress;
                }
            }
            else if (group != TaskTypeGroup.Other)
            {
                task.TaskState = TaskEnumHelper.GetNextNotCompletedStatus<TaskOutStatusEnum>(task.TaskState);
                // An outbound task that finishes its line only moves CurrentAddress on;
                // NextAddress stays as it was.
                if (task.TaskState == (int)TaskOutStatusEnum.Line_OutFinish)
                {
                    task.CurrentAddress = task.NextAddress;
                }
            }
            _taskRepository.UpdateData(task);
            return task;
        }

        public Dt_Task UpdateTaskStatusToNext(int taskNum)
        {
            var task = _taskRepository.QueryFirst(x => x.TaskNum == taskNum);
            return task == null ? null : UpdateTaskStatusToNext(task);
        }

        /// <summary>
        /// 堆垛机任务完成: the task is at its NextAddress (an outbound one at the station of its
        /// route) and goes on to its target.
        /// </summary>
        public Dt_Task StackCraneTaskCompleted(int taskNum)
        {
            var task = _taskRepository.QueryFirst(x => x.TaskNum == taskNum);
            if (task == null)
            {
                return null;
            }
            // Any group other than In, relocation included, is marked SC_OutFinish.
            if (task.TaskType.GetTaskTypeGroup() == TaskTypeGroup.In)
            {
                task.TaskState = (int)TaskInStatusEnum.SC_InFinish;
                task.CurrentAddress = task.NextAddress;
            }
            else
            {
                task.TaskState = (int)TaskOutStatusEnum.SC_OutFinish;
                // The load is put down at the first station on the route from Roadway to target,
                // else at NextAddress; QueryConveyorLineTask then finds it there at SC_OutFinish.
                task.CurrentAddress = _routerService.QueryNextRoutes(task.Roadway, task.TargetAddress).FirstOrDefault()?.ChildPosi ?? task.NextAddress;
            }
            task.NextAddress = task.TargetAddress;
            _taskRepository.UpdateData(task);
            return task;
        }

        public Dt_Task QueryStackerCraneTask(string stackerCraneCode)
        {
            return CraneTasks(stackerCraneCode).FirstOrDefault();
        }

        public Dt_Task QueryStackerCraneInTask(string stackerCraneCode)
        {
            // CraneTasks holds only inbound, outbound and relocation tasks, so excluding Out
            // leaves inbound tasks at Line_InFinish and relocation tasks at OutNew.
            return CraneTasks(stackerCraneCode).FirstOrDefault(x => x.TaskType.GetTaskTypeGroup() != TaskTypeGroup.Out);
        }

        public Dt_Task QueryStackerCraneOutTask(string stackerCraneCode)
        {
            return QueryStackerCraneOutTasks(stackerCraneCode, null).FirstOrDefault();
        }

        public List<Dt_Task> QueryStackerCraneOutTasks(string stackerCraneCode, List<string> stations)
        {
            // Only outbound tasks at OutNew qualify, relocation excluded; a station list matches
            // on NextAddress, and an empty list matches nothing.
            return CraneTasks(stackerCraneCode).Where(x => x.TaskType.GetTaskTypeGroup() == TaskTypeGroup.Out
                && x.TaskState == (int)TaskOutStatusEnum.OutNew && (stations == null || stations.Contains(x.NextAddress))).ToList();
        }

        /// <summary>
        /// The crane's ready tasks: inbound at Line_InFinish, outbound and relocation at OutNew,
        /// highest grade and oldest first.
        /// </summary>
        private IEnumerable<Dt_Task> CraneTasks(string stackerCraneCode)
        {
            // Both enums share the TaskState column, so the value alone does not give the
            // direction: OutNew's value counts only for outbound or relocation tasks, and the
            // other value only for inbound ones.
            return _taskRepository.QueryData(x => x.Roadway == stackerCraneCode
                    && (x.TaskState == (int)TaskInStatusEnum.Line_InFinish || x.TaskState == (int)TaskOutStatusEnum.OutNew))
                .Where(x => x.TaskState == (int)TaskOutStatusEnum.OutNew
                    ? x.TaskType.GetTaskTypeGroup() is TaskTypeGroup.Out or TaskTypeGroup.Move
                    : x.TaskType.GetTaskTypeGroup() == TaskTypeGroup.In)
                .OrderByDescending(x => x.Grade).ThenBy(x => x.CreateDate);
        }

        public Dt_Task QueryConveyorLineTask(string deviceCode, string childDeviceCode)
        {
            // A task stands at a station either just created there (inbound, InNew) or just put
            // down there by the crane (outbound, SC_OutFinish); the first match is returned, or
            // null.
            return _taskRepository.QueryFirst(x => x.CurrentAddress == childDeviceCode
                && (x.TaskState == (int)TaskInStatusEnum.InNew || x.TaskState == (int)TaskOutStatusEnum.SC_OutFinish));
        }

        public Dt_Task QueryExecutingConveyorLineTask(int taskNum, string childDeviceCode)
        {
            // The task must also be heading for the reporting station and be in a line-executing
            // state, else null.
            return _taskRepository.QueryFirst(x => x.TaskNum == taskNum && x.NextAddress == childDeviceCode
                && (x.TaskState == (int)TaskInStatusEnum.Line_InExecuting || x.TaskState == (int)TaskOutStatusEnum.Line_OutExecuting));
        }

        /// <summary>
        /// The task reached its NextAddress; the next one is the station of the route from there
        /// to the crane (inbound) or to the target (outbound), else the target.
        /// </summary>
        public Dt_Task UpdatePosition(int taskNum, string currentAddress)
        {
            // Matching CurrentAddress as well makes a repeated report change nothing: after the
            // first report the task's CurrentAddress has moved on, so a second one gives null.
            var task = _taskRepository.QueryFirst(x => x.TaskNum == taskNum && x.CurrentAddress == currentAddress);
            if (task == null)
            {
                return null;
            }
            task.CurrentAddress = task.NextAddress;
            // Inbound tasks route toward their Roadway, others toward TargetAddress: if the first
            // route step from A is B, NextAddress becomes B; with no route it becomes
            // TargetAddress.
            var end = task.TaskType.GetTaskTypeGroup() == TaskTypeGroup.In ? task.Roadway : task.TargetAddress;
            task.NextAddress = _routerService.QueryNextRoutes(task.CurrentAddress, end).FirstOrDefault()?.ChildPosi ?? task.TargetAddress;
            _taskRepository.UpdateData(task);
            return task;
        }

        /// <summary>
        /// Asks the WMS for the location of a pallet at an inbound station and creates its task.
        /// </summary>
        public WebResponseContent RequestWMSTask(string palletCode, string station)
        {
            var url = AppSettings.Configuration["WMSAPIAddress"] + "RequestInboundTask";
            var reply = JsonConvert.DeserializeObject<WebResponseContent>(HttpHelper.Post(url, new { PalletCode = palletCode, Station = station }.ToJson()));
            // A refused request is returned unchanged and no task is created.
            if (reply.Status)
            {
                var data = JObject.FromObject(reply.Data);
                // Roadway and TargetAddress are read from the reply's data ignoring key case; a
                // missing key leaves the field null.
                var roadway = data.GetValue("Roadway", StringComparison.OrdinalIgnoreCase)?.ToString();
                // NextAddress is the first station on the route from the inbound station to the
                // Roadway, or null when there is none.
                _taskRepository.AddData(new Dt_Task
                {
                    TaskNum = GetTaskNum(),
                    TaskType = (int)TaskTypeEnum.PalletInStock,
                    TaskState = (int)TaskInStatusEnum.InNew,
                    Grade = 1,
                    PalletCode = palletCode,
                    Roadway = roadway,
                    SourceAddress = station,
                    CurrentAddress = station,
                    NextAddress = _routerService.QueryNextRoutes(station, roadway).FirstOrDefault()?.ChildPosi,
                    TargetAddress = data.GetValue("TargetAddress", StringComparison.OrdinalIgnoreCase)?.ToString(),
                    Creater = "WMS",
                    CreateDate = DateTime.Now
                });
            }
            return reply;
        }
    }
}
