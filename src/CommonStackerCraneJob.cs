/*
 * Drives one stacker crane on each Quartz trigger. The crane device object comes from the job data
 * map under "JobParams". When the crane reports auto status Success, status OK and work status
 * Idle, a task is chosen, turned into a command and sent, and the task then moves to its next
 * status. Task choice alternates inbound and outbound work using the crane's LastTaskType. An
 * outbound task is taken only when its nearest conveyor station in Storage.Devices is not
 * occupied. Completion comes back through an event handler on the crane, which completes the task
 * in the task service and rewrites the crane's WorkType.
 */
using Quartz;
using Quartz.Util;
using DORDEBEXWCS_Communicator;
using DORDEBEXWCS_Common.TaskEnum;
using System.ComponentModel.DataAnnotations;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.Service;
using DORDEBEXWCS_QuartzJob.StackerCrane;
using DORDEBEXWCS_QuartzJob.StackerCrane.Enum;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_ITaskInfoService;
using DORDEBEXWCS_ITaskInfoRepository;
using GalviTix.StackerCraneJob;
using DORDEBEXWCS_QuartzJob.Models;
using System.Diagnostics.CodeAnalysis;

namespace GalviTix
{
    public class CommonStackerCraneJob : JobBase, IJob
    {
        private readonly ITaskService _taskService;
        private readonly ITaskExecuteDetailService _taskExecuteDetailService;
        private readonly ITaskRepository _taskRepository;
        private readonly IRouterService _routerService;

        public CommonStackerCraneJob(ITaskService taskService, ITaskExecuteDetailService taskExecuteDetailService, ITaskRepository taskRepository, IRouterService routerService)
        {
            _taskService = taskService;
            _taskExecuteDetailService = taskExecuteDetailService;
            _taskRepository = taskRepository;
            _routerService = routerService;
        }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                // A map entry of another type throws InvalidCastException, which the catch below
                // logs; a missing entry gives null and the run does nothing.
                var JobParams = (CommonStackerCrane)context.JobDetail.JobDataMap.Get("JobParams");
                if (JobParams != null)
                {
                    JobParams.Communicator.IsReadAfterWrite = false;
                    JobParams.SetValue(StackerCraneDBName.StartLayer, (short)1);
                    if (!JobParams.IsEventSubscribed)
                    {
                        // Each attached copy of the handler would complete the same task again per
                        // event, so this guard keeps repeated triggers from stacking handlers.
                        JobParams.StackerCraneTaskCompletedEventHandler += CommonStackerCrane_StackerCraneTaskCompletedEventHandler;
                    }

                    if (JobParams.StackerCraneAutoStatusValue == StackerCraneAutoStatus.Success && JobParams.StackerCraneStatusValue == StackerCraneStatus.OK)
                    {
                        // The completion check runs on every healthy trigger, before the idle
                        // test, so a finished task is reported even when no new one is dispatched.
                        JobParams.CheckStackerCraneTaskCompleted();
                        if (JobParams.StackerCraneWorkStatusValue == StackerCraneWorkStatus.Idle)
                        {
                            var task = GetTask(JobParams);
                            if (task != null)
                            {
                                var traValue = ConvertToStackerCraneTaskCommand(task);

                                // traValue is null when a route or address could not be resolved,
                                // and the && then skips SendCommand. The task status changes only
                                // when SendCommand returns true, so a failed send leaves the task
                                // as it was.
                                if (traValue != null && JobParams.SendCommand(traValue))
                                {
                                    JobParams.LastTaskType = task.TaskType;
                                    _taskService.UpdateTaskStatusToNext(task.TaskNum);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteError("CommonConveyorLineJob", "test", ex);
            }
            WriteDebug("CommonConveyorLineJob", "test");

            return Task.CompletedTask;
        }

        private void CommonStackerCrane_StackerCraneTaskCompletedEventHandler(object? sender, StackerCraneTaskCompletedEventArgs e)
        {
            if (sender is CommonStackerCrane commonStackerCrane)
            {
                // WorkType 5 works as a handled marker here: the handler completes the task and
                // writes 5, and any later event while the crane still holds 5 is ignored, so one
                // completion is not reported twice.
                if (commonStackerCrane.GetValue<StackerCraneDBName, short>(StackerCraneDBName.WorkType) != 5)
                {
                    Console.WriteLine("TaskCompleted" + e.TaskNum.ToString());
                    //到了这里说明通讯点的数据应该归零
                    //需要某一个线程把当前这条任务拿走

                    _taskService.StackCraneTaskCompleted(e.TaskNum);
                    // Written after the service call, so if StackCraneTaskCompleted throws, the
                    // marker stays unset and the next event tries the completion again.
                    commonStackerCrane.SetValue(StackerCraneDBName.WorkType, 5);
                }
            }
        }

        /// <summary>
        /// Alternates task kinds: after an outbound task an inbound one is preferred, falling back
        /// to outbound; after any other kind the other way round. An outbound task whose
        /// station is blocked is swapped for another outbound task with a free station, else for an
        /// inbound task.
        /// </summary>
        private Dt_Task? GetTask(CommonStackerCrane commonStackerCrane)
        {
            Dt_Task? task;
            // LastTaskType is set only after a successful send, so the general query is used until
            // then.
            if (!commonStackerCrane.LastTaskType.HasValue) //第一次查找
            {
                task = _taskService.QueryStackerCraneTask(commonStackerCrane.DeviceCode);
            }
            else
            {
                if (commonStackerCrane.LastTaskType.GetValueOrDefault().GetTaskTypeGroup() == TaskTypeGroup.Out)
                {
                    task = _taskService.QueryStackerCraneInTask(commonStackerCrane.DeviceCode);
                    if (task == null)
                    {
                        task = _taskService.QueryStackerCraneOutTask(commonStackerCrane.DeviceCode);
                    }
                }
                else
                {
                    // After a non-outbound task an outbound one is preferred, falling back to
                    // inbound.
                    task = _taskService.QueryStackerCraneOutTask(commonStackerCrane.DeviceCode);
                    if (task == null)
                    {
                        task = _taskService.QueryStackerCraneInTask(commonStackerCrane.DeviceCode);
                    }
                }
            }

            //出库站台占用验证
            if (task != null && task.TaskType.GetTaskTypeGroup() == TaskTypeGroup.Out)
            {
                //出库检测最近的站台
                if (OutTaskStationIsOccupied(task) != null)
                {
                    return task;
                }
                else
                {
                    //站台被占用了，查其他任务
                    List<string> addressList = _routerService.QueryNextRoutes(commonStackerCrane.DeviceCode, task.NextAddress).Select(x => x.ChildPosi).ToList();
                    // Alternatives are limited to outbound tasks for the child positions routed
                    // from this crane toward the blocked task's NextAddress. Each is
                    // station-checked in query order, and the first free one wins.
                    foreach (var destTask in _taskService.QueryStackerCraneOutTasks(commonStackerCrane.DeviceCode, addressList))
                    {
                        if (OutTaskStationIsOccupied(destTask) != null)
                        {
                            return destTask;
                        }
                    }
                    // The inbound fallback is not station-checked and may be null, in which case
                    // Execute sends nothing on this trigger.
                    task = _taskService.QueryStackerCraneInTask(commonStackerCrane.DeviceCode);
                }
            }

            return task;

          }

        /// <summary>
        /// Returns the task when the conveyor reports its nearest station as free and null while it
        /// is occupied. A missing route or device also yields null and records an exception
        /// message on the task.
        /// </summary>
        private Dt_Task? OutTaskStationIsOccupied([NotNull] Dt_Task task)
        {
            // Only the first route is considered, so other candidate stations are never tried.
            var dt_Router = _routerService.QueryNextRoutes(task.Roadway, task.NextAddress).FirstOrDefault();
            if (dt_Router != null)
            {
                //出库检测最近的站台
                var device = Storage.Devices.FirstOrDefault(x => x.DeviceCode == dt_Router.ChildPosiDeviceCode);
                if (device != null)
                {
                    // A device of another type throws InvalidCastException here, which reaches the
                    // catch in Execute.
                    if (!((CommonConveyorLine)device).IsOccupied(dt_Router.ChildPosi))
                    {
                        return task;
                    }
                }
                else
                {
                    // Null means both occupied and could not check, so GetTask treats a missing
                    // route or device as a blocked station. The message is written again each time
                    // the task is checked.
                    _taskService.UpdateTaskExceptionMessage(task.TaskNum, $"未找到出库站台【{dt_Router.ChildPosiDeviceCode}】对应的通讯对象，无法判断出库站台是否被占用");
                }
            }
            else
            {
                _taskService.UpdateTaskExceptionMessage(task.TaskNum, $"未找到站台【{task.NextAddress}】信息，无法校验站台");
            }
            return null;
        }

        public StackerCraneTaskCommand? ConvertToStackerCraneTaskCommand([NotNull] Dt_Task task)
        {
            StackerCraneTaskCommand tra = new StackerCraneTaskCommand();
            tra.Barcode = task.PalletCode;
            tra.TaskNum = task.TaskNum;
            // WorkType and TrayType are fixed for every task kind; only coordinates, barcode and
            // task number vary.
            tra.WorkType = 1;
            tra.TrayType = 0;
            if (task.TaskType.GetTaskTypeGroup() == TaskTypeGroup.In) 
            { 

                // For inbound, the pick point is the crane-side row, column and layer of the first
                // route from CurrentAddress to the roadway.
                var routers = _routerService.QueryNextRoutes(task.CurrentAddress, task.Roadway);
                if (routers.Count > 0)
                {
                    tra.StartRow = Convert.ToInt16(routers.FirstOrDefault().SrmRow);
                    tra.StartColumn = Convert.ToInt16(routers.FirstOrDefault().SrmColumn);
                    tra.StartLayer = Convert.ToInt16(routers.FirstOrDefault().SrmLayer);
                }
                else
                {
                    _taskService.UpdateTaskExceptionMessage(task.TaskNum, $"未找到站台【{task.NextAddress}】信息，无法获取对应的堆垛机取货站台信息");
                    return null;
                }

                //入库
                var position = task.NextAddress.Split("-");
                // NextAddress must be exactly row-column-layer: "2-15-3" gives EndRow 2, EndColumn
                // 15, EndLayer 3, while "2-15" is rejected with an exception message.
                if (position.Length == 3)
                {
                    // A non-numeric part throws FormatException, and a part beyond 32767, such as
                    // "1-40000-1", throws OverflowException. Both escape to the catch in Execute
                    // without writing a message on the task.
                    tra.EndRow = Convert.ToInt16(position[0]);
                    tra.EndColumn = Convert.ToInt16(position[1]);
                    tra.EndLayer = Convert.ToInt16(position[2]);
                }
                else
                {
                    _taskService.UpdateTaskExceptionMessage(task.TaskNum, $"入库任务终点错误，起点：【{task.NextAddress}】");
                    return null;
                }
            }
            else if (task.TaskType.GetTaskTypeGroup() == TaskTypeGroup.Out)
            {
                // For outbound, the put point comes from the first route from the roadway to
                // TargetAddress, and the pick point is parsed from CurrentAddress.
                var routers = _routerService.QueryNextRoutes(task.Roadway, task.TargetAddress);
                if (routers.Count > 0)
                {
                    tra.EndRow = Convert.ToInt16(routers.FirstOrDefault().SrmRow);
                    tra.EndColumn = Convert.ToInt16(routers.FirstOrDefault().SrmColumn);
                    tra.EndLayer = Convert.ToInt16(routers.FirstOrDefault().SrmLayer);
                }
                else
                {
                    _taskService.UpdateTaskExceptionMessage(task.TaskNum, $"未找到站台【{task.NextAddress}】信息，无法获取对应的堆垛机放货站台信息");
                    return null;
                }

                //出库
                var position = task.CurrentAddress.Split("-");
                if (position.Length == 3)
                {
                    tra.StartRow = Convert.ToInt16(position[0]);
                    tra.StartColumn = Convert.ToInt16(position[1]);
                    tra.StartLayer = Convert.ToInt16(position[2]);
                }
                else
                {
                    _taskService.UpdateTaskExceptionMessage(task.TaskNum, $"出库任务起点错误，起点：【{task.CurrentAddress}】");
                    return null;
                }
            }
            else if(task.TaskType.GetTaskTypeGroup() == TaskTypeGroup.Move)
            {
                //移库
                var position = task.NextAddress.Split("-");
                // A move parses both ends from addresses and uses no route lookup.
                if (position.Length == 3)
                {
                    tra.EndRow = Convert.ToInt16(position[0]);
                    tra.EndColumn = Convert.ToInt16(position[1]);
                    tra.EndLayer = Convert.ToInt16(position[2]);
                }
                else
                {
                    _taskService.UpdateTaskExceptionMessage(task.TaskNum, $"移库任务终点错误，起点：【{task.NextAddress}】");
                    return null;
                }
                var position1 = task.CurrentAddress.Split("-");
                if (position1.Length == 3)
                {
                    tra.StartRow = Convert.ToInt16(position1[0]);
                    tra.StartColumn = Convert.ToInt16(position1[1]);
                    tra.StartLayer = Convert.ToInt16(position1[2]);
                }
                else
                {
                    _taskService.UpdateTaskExceptionMessage(task.TaskNum, $"移库任务起点错误，起点：【{task.CurrentAddress}】");
                    return null;
                }
            }

            // A task of any other group is still returned, with all six coordinates left at zero.
            return tra;
        }

        public void Dispose()
        {
            // Nothing is released; only finalization of this instance is suppressed.
            GC.SuppressFinalize(this);
        }
    }
}
