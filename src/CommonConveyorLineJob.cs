/*
 * Polls a conveyor line's PLC request bits on each Quartz run and turns them into stored tasks.
 * Execute reads two fixed maps of signal address to source address. A set offline bit creates a
 * pallet-in-stock task bound to the open order of the same polarity. A set empty-pallet bit, when
 * the follow-up request bit is also set, moves the earliest waiting task at that source to
 * Executing. CreateTask also raises the finish counts of orders whose detail rows end at the
 * target address, and the public Request/Finish methods dispatch a mapped command for a child
 * device and advance the task's status through the task service.
 */
using AutoMapper;
using Newtonsoft.Json;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORDEBEXWCS_Common.TaskEnum;
using DORDEBEXWCS_Core;
using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_Core.Extensions;
using DORDEBEXWCS_Core.Helper;
using DORDEBEXWCS_Core.Utilities;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_ITaskInfoService;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.Service;
using GalviTix.ConveyorLineJob;

namespace GalviTix
{
    /// <summary>
    /// 公共输送线定时任务
    /// </summary>
    [DisallowConcurrentExecution]
    public class CommonConveyorLineJob : JobBase, IJob
    {
        /// <summary>
        /// Tasks are inserted through _taskRepository but promoted through _taskService; order
        /// records live in _taskCZRepository and their detail rows in _detailsRepository.
        /// </summary>
        private readonly ITaskService _taskService;
        private readonly ITaskRepository _taskRepository;
        private readonly ITaskCZRepository _taskCZRepository;
        private readonly ITaskExecuteDetailService _taskExecuteDetailService;
        private readonly IRouterService _routerService;
        private readonly IMapper _mapper;
        private readonly ITaskCZDetailsRepository _detailsRepository;

        public CommonConveyorLineJob(
            ITaskService taskService,
            ITaskCZDetailsRepository detailsRepository,
            ITaskExecuteDetailService taskExecuteDetailService,
            IRouterService routerService,
            IMapper mapper,
            ITaskRepository taskRepository,
            ITaskCZRepository taskCZRepository)
        {
            _taskService = taskService;
            _taskExecuteDetailService = taskExecuteDetailService;
            _routerService = routerService;
            _mapper = mapper;
            _taskRepository = taskRepository;
            _taskCZRepository = taskCZRepository;
            _detailsRepository = detailsRepository;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. With DisallowConcurrentExecution,
        /// Quartz does not start a second run of the same job detail while one is in progress, so
        /// this job never races itself on the existence checks below.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                // 获取公共输送线参数
                if (context.JobDetail.JobDataMap.Get("JobParams") is not CommonConveyorLine conveyorLine)
                {
                    // This is thrown inside the try, so a missing or wrongly typed JobParams entry
                    // is only logged by the catch below and the run ends without reading the line.
                    throw new Exception($"JobParams 不包含 CommonConveyorLine 类型参数");
                }

                // 定义输送线请求信号和其对应的起始地址
                var requests = new Dictionary<string, string>
                {
                    { "DB1002.1493.0", "ZJXL-WLX002" },
                    { "DB1002.1093.0", "FJXL-WLX002" }
                };
                // Same shape as requests: each key is a PLC bit read as bool, and each value is
                // the source address stored on tasks and matched in queries.
                var requestsKP = new Dictionary<string, string>
                {
                    { "DB1002.1893.0", "ZJXL-KPHLX001" },
                    { "DB1002.2293.0", "FJXL-KPHLX001" }
                };

                // Offline requests are handled before empty-pallet requests. An exception in
                // ProcessRequests skips ProcessKpRequests for this run.
                ProcessRequests(conveyorLine, requests, "下线请求入库");
                ProcessKpRequests(conveyorLine, requestsKP);
            }
            catch (Exception ex)
            {

                // Only the message is logged and the exception is swallowed, so Execute never
                // reports a failure to Quartz.
                ConsoleHelper.WriteErrorLine($"CommonConveyorLineJob: 发生异常 - {ex.Message}", ConsoleColor.Red);
            }
            finally
            {
                // Runs after both success and failure.
                WriteDebug("CommonConveyorLineJob", "test");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// 处理下线请求
        /// </summary>
        /// <param name="conveyorLine"></param>
        /// <param name="requests"></param>
        /// <param name="requestType"></param>
        private void ProcessRequests(CommonConveyorLine conveyorLine, Dictionary<string, string> requests, string requestType)
        {
            // Each entry is handled on its own. A skipped entry (existing task or no matching
            // order) is tried again on the next run as long as its bit stays set.
            foreach (var request in requests)
            {
                if (conveyorLine.Communicator.Read<bool>(request.Key))
                {
                    var fromAdd = request.Value;
                    // Any value without "ZJXL" counts as 负极, so "FJXL-WLX002" gives 负极 and
                    // "ZJXL-WLX002" gives 正极. The same text is matched against the order's
                    // TaskType and later forms the task's Roadway.
                    var taskType = request.Value.Contains("ZJXL") ? "正极" : "负极";
                    // One task per source address: while any task with this SourceAddress exists,
                    // no new one is created for it.
                    var task = _taskRepository.QueryFirst(x => x.SourceAddress == fromAdd);
                    if (task != null)
                    {
                        ConsoleHelper.WriteInfoLine($"{nameof(CommonConveyorLineJob)}: {taskType}{requestType},任务已生成存在，稍后重试......", ConsoleColor.White);
                        continue;
                    }
                    // Takes the first order of this polarity whose status is either
                    // LightningInventory value. Its end address, order number and product code
                    // feed the new task.
                    var czTask = _taskCZRepository.QueryFirst(o => o.TaskType == taskType && (o.TaskStatus == TaskInStatusEnum.LightningInventoryPallet.ToString() || o.TaskStatus == TaskInStatusEnum.LightningInventoryPallets.ToString()));
                    if (czTask == null)
                    {
                        ConsoleHelper.WriteInfoLine($"{nameof(CommonConveyorLineJob)}: {taskType}{requestType},{taskType}任务不存在，稍后重试......", ConsoleColor.White);
                        continue;
                    }
                    // TaskOrderNo becomes the task's Remark, TaskProductCode its PalletCode, and
                    // czTask.Id its WMSId.
                    task = CreateTask(fromAdd, czTask.TaskEndAddress, czTask.TaskOrderNo, czTask.TaskProductCode, taskType, czTask.Id);
                    // 插入任务
                    _taskRepository.AddData(task);
                    ConsoleHelper.WriteInfoLine($"{nameof(CommonConveyorLineJob)}: {taskType}{requestType},任务已生成，等待执行......", ConsoleColor.White);
                }
            }

        }

        /// <summary>
        /// 处理空盘请求
        /// </summary>
        /// <param name="conveyorLine"></param>
        /// <param name="requestsKP"></param>
        private void ProcessKpRequests(CommonConveyorLine conveyorLine, Dictionary<string, string> requestsKP)
        {
            // The polarity comes from the "ZJXL" or "FJXL" prefix of the source address, as in
            // ProcessRequests, so each line reads its own follow-up addresses.
            foreach (var request in requestsKP)
            {
                if (conveyorLine.Communicator.Read<bool>(request.Key))
                {
                    var fromAdd = request.Value;

                    var taskType = request.Value.Contains("ZJXL") ? "正极" : "负极";
                    // Each polarity has its own request, function and task-number addresses.
                    var (requestAddress, functionAddress, taskNumberAddress) = GetRequestAddresses(taskType);

                    // 读取信号值
                    var requestValue = conveyorLine.Communicator.Read<bool>(requestAddress);
                    var functionValue = conveyorLine.Communicator.Read<bool>(functionAddress);
                    var taskNumber = conveyorLine.Communicator.Read<int>(taskNumberAddress);

                    // Only the follow-up request bit gates the update, so both it and the line's
                    // signal must be set in the same run.
                    if (requestValue)
                    {
                        // Only tasks created with target WaitBind start in
                        // WaitingForGeneralEmptyOutbound (see CreateTask), so this finds the
                        // empty-pallet tasks still waiting at this source.
                        var list = _taskRepository.QueryData(x => x.SourceAddress == fromAdd&&x.TaskState==TaskStatusEnum.WaitingForGeneralEmptyOutbound.ObjToInt());
                        if (list.Count > 0)
                        {
                            // Of the waiting tasks, the one with the earliest CreateDate is
                            // picked. At most one task per line is promoted per run, and the rest
                            // wait for later runs.
                            var previousTask = list
                           .Where(x => x.SourceAddress == fromAdd) // 直接定位线性对应的任务
                           .OrderBy(t => t.CreateDate) // 按时间顺序排序
                           .First(); //获取最早的任务;
                            // Moving the task to Executing removes it from the waiting query
                            // above, so a bit that stays set promotes the next task on the
                            // following run.
                            previousTask.TaskState = TaskStatusEnum.Executing.ObjToInt();
                            _taskService.UpdateData(previousTask);
                        }
                    }
                }
            }
        }

        // 可选：根据 taskType 生成对应的后续地址
        private (string RequestAddress, string FunctionAddress, string TaskNumberAddress) GetRequestAddresses(string taskType)
        {
            // 根据任务类型（负极 vs 正极）返回不同地址
            if (taskType == "正极")
            {
                return (
                    RequestAddress: "DB1002.93.0",
                    FunctionAddress: "DB1002.2493.0",
                    TaskNumberAddress: "DB1002.2424.0"
                );
            }
            else
            {
                // Reached for 负极 and for any other text, since only an exact "正极" matches the
                // branch above.
                return (
                    RequestAddress: "DB1002.1293.0",
                    FunctionAddress: "DB1002.2893.0",
                    TaskNumberAddress: "DB1002.2824.0"
                );
            }
        }

        /// <summary>
        /// 生成输送线执行任务
        /// </summary>
        /// <param name="currentAddress"></param>
        /// <param name="targetAddress"></param>
        /// <param name="remark"></param>
        /// <returns></returns>
        private Dt_Task CreateTask(string currentAddress, string targetAddress, string remark, string palletCode, string taskType, int czTaskID = 0)
        {
            // The literal "WaitBind" marks a task with no bound destination. Such tasks skip order
            // counting and start in the waiting state set below.
            if (targetAddress != "WaitBind")
            {
                // Every detail row whose TaskEndAddress equals the target is counted, whatever its
                // order or polarity.
                var items = _detailsRepository.QueryData(x => x.TaskEndAddress == targetAddress).ToList();
                foreach (var item in items)
                {
                    // Each detail row adds one to the matching order's positive or negative finish
                    // count, chosen by the order's own TaskType text, so a new task at an address
                    // with several detail rows raises several counts.
                    // A detail row whose order was already deleted on reaching its count is
                    // skipped.
                    var czTask = _taskCZRepository.QueryFirst(x => x.TaskTaskID == item.TaskTaskID);
                    if (czTask == null)
                    {
                        continue;
                    }
                    if (czTask.TaskType.Contains("正极"))
                    {
                        czTask.TaskZJFinishNumber += 1;
                    }
                    else
                    {
                        czTask.TaskFJFinishNumber += 1;
                    }

                    // Example: with TaskNumber 5 and TaskZJFinishNumber 4 before this row, the
                    // increment gives 5, which equals TaskNumber, so the order is deleted. Either
                    // count reaching TaskNumber triggers the deletion.
                    if (czTask.TaskZJFinishNumber == czTask.TaskNumber || czTask.TaskFJFinishNumber == czTask.TaskNumber)
                    {
                        _taskCZRepository.DeleteData(czTask);
                    }
                    _taskCZRepository.UpdateData(czTask);
                }
            }


            // This check runs after the counting above, so finish counts are raised even when null
            // is returned for a source that already has a task.
            var existingTask = _taskRepository.QueryFirst(x => x.SourceAddress == currentAddress);
            if (existingTask != null)
            {
                return null;
            }
            // The task number comes from the task service, not from the order.
            Dt_Task task = new Dt_Task()
            {
                TaskNum = _taskService.GetTaskNum()
            };
            task.CreateDate = DateTime.Now;
            task.Creater = "system";
            task.CurrentAddress = currentAddress;
            task.SourceAddress = currentAddress;
            // A bound target starts the task in Generate; WaitBind starts it in
            // WaitingForGeneralEmptyOutbound, which ProcessKpRequests later moves to Executing.
            task.TaskState = targetAddress != "WaitBind" ? (int)TaskStatusEnum.Generate : (int)TaskStatusEnum.WaitingForGeneralEmptyOutbound;
            task.TaskType = (int)TaskTypeEnum.PalletInStock;
            task.Grade = 1;
            task.PalletCode = palletCode;
            task.TargetAddress = targetAddress;
            task.NextAddress = targetAddress;
            task.Barcode = "";
            // Polarity plus "AGV": 正极 gives "正极AGV", the same text ElevatorJob uses as a device
            // name.
            task.Roadway = taskType + "AGV";
            // Only a positive id is kept: 12 stays 12, while 0 or -3 gives 0.
            task.WMSId = czTaskID > 0 ? czTaskID : 0;
            task.Remark = remark;
            return task;
        }

        /// <summary>
        /// 请求入库
        /// </summary>
        /// <param name="conveyorLine"></param>
        /// <param name="command"></param>
        public void RequestInbound(CommonConveyorLine conveyorLine, ConveyorLineTaskCommand command, string childDeviceCode)
        {
            // Asks WMS for a task for this barcode at the child device. Only a true Status leads
            // to a dispatch.
            var result = _taskService.RequestWMSTask(command.Barcode, childDeviceCode);
            if (result.Status)
            {
                // The task to send is looked up again by device and child device, not taken from
                // the WMS result.
                var task = _taskService.QueryConveyorLineTask(conveyorLine.DeviceCode, childDeviceCode);
                if (task != null)
                {
                    var taskDispatch = _mapper.Map<ConveyorLineTaskCommand>(task);
                    // Only the interactive signal comes from the incoming command; every other
                    // field is mapped from the stored task.
                    taskDispatch.InteractiveSignal = command.InteractiveSignal;
                    conveyorLine.SendCommand(taskDispatch, childDeviceCode);

                    // The status advances only after SendCommand returns. If sending throws, the
                    // task keeps its current status.
                    _taskService.UpdateTaskStatusToNext(task);
                }
            }
        }

        /// <summary>
        /// 输送线入库去下一位置
        /// </summary>
        /// <param name="conveyorLine"></param>
        /// <param name="command"></param>
        public void RequestInNextAddress(CommonConveyorLine conveyorLine, ConveyorLineTaskCommand command, string childDeviceCode)
        {
            // Only a task executing under this TaskNum at the child device is moved; otherwise
            // nothing is sent.
            var dtTask = _taskService.QueryExecutingConveyorLineTask(command.TaskNum, childDeviceCode);
            if (dtTask != null)
            {
                // UpdatePosition works from the task's current address. When it returns null, no
                // command goes out, and the status is not advanced here in either case.
                var task = _taskService.UpdatePosition(dtTask.TaskNum, dtTask.CurrentAddress);
                if (task != null)
                {
                    var taskDispatch = _mapper.Map<ConveyorLineTaskCommand>(task);
                    taskDispatch.InteractiveSignal = command.InteractiveSignal;
                    conveyorLine.SendCommand(taskDispatch, childDeviceCode);
                }
            }
        }

        /// <summary>
        /// 输送线入库完成
        /// </summary>
        /// <param name="conveyorLine"></param>
        /// <param name="command"></param>
        public void ConveyorLineInFinish(CommonConveyorLine conveyorLine, ConveyorLineTaskCommand command, string childDeviceCode)
        {
            var dtTask = _taskService.QueryExecutingConveyorLineTask(command.TaskNum, childDeviceCode);
            if (dtTask != null)
            {
                // The write-side interactive signal is reset to 0 before the status moves on.
                conveyorLine.SetValue(ConveyorLineDBName.WriteInteractiveSignal, 0, childDeviceCode);

                var updatedTask = _taskService.UpdateTaskStatusToNext(dtTask);
                Console.WriteLine(UtilConvert.Serialize(updatedTask));
            }
        }

        /// <summary>
        /// 输送线出库请求
        /// </summary>
        /// <param name="conveyorLine"></param>
        /// <param name="command"></param>
        public void RequestOutbound(CommonConveyorLine conveyorLine, ConveyorLineTaskCommand command, string childDeviceCode)
        {
            // Works like RequestInbound without the WMS request: the stored task for this device
            // and child device is dispatched, then its status is advanced.
            var task = _taskService.QueryConveyorLineTask(conveyorLine.DeviceCode, childDeviceCode);
            if (task != null)
            {
                var taskDispatch = _mapper.Map<ConveyorLineTaskCommand>(task);
                taskDispatch.InteractiveSignal = command.InteractiveSignal;
                conveyorLine.SendCommand(taskDispatch, childDeviceCode);

                _taskService.UpdateTaskStatusToNext(task);
            }
        }

        /// <summary>
        /// 输送线出库去下一位置
        /// </summary>
        /// <param name="conveyorLine"></param>
        /// <param name="command"></param>
        public void RequestOutNextAddress(CommonConveyorLine conveyorLine, ConveyorLineTaskCommand command, string childDeviceCode)
        {
            // Outbound counterpart of RequestInNextAddress: it sends the next position without
            // changing the status.
            var dtTask = _taskService.QueryExecutingConveyorLineTask(command.TaskNum, childDeviceCode);
            if (dtTask != null)
            {
                var task = _taskService.UpdatePosition(dtTask.TaskNum, dtTask.CurrentAddress);
                if (task != null)
                {
                    var taskDispatch = _mapper.Map<ConveyorLineTaskCommand>(task);
                    taskDispatch.InteractiveSignal = command.InteractiveSignal;
                    conveyorLine.SendCommand(taskDispatch, childDeviceCode);
                }
            }
        }

        /// <summary>
        /// 输送线出库完成
        /// </summary>
        /// <param name="conveyorLine"></param>
        /// <param name="command"></param>
        public void ConveyorLineOutFinish(CommonConveyorLine conveyorLine, ConveyorLineTaskCommand command, string childDeviceCode)
        {
            // Outbound counterpart of ConveyorLineInFinish: it clears the interactive signal, then
            // advances the status.
            var dtTask = _taskService.QueryExecutingConveyorLineTask(command.TaskNum, childDeviceCode);
            if (dtTask != null)
            {
                conveyorLine.SetValue(ConveyorLineDBName.WriteInteractiveSignal, 0, childDeviceCode);

                var updatedTask = _taskService.UpdateTaskStatusToNext(dtTask);
                Console.WriteLine(UtilConvert.Serialize(updatedTask));
            }
        }

        /// <summary>
        /// Releases nothing; it only suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
