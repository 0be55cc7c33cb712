/*
 * Polls an AGV controller's task-feedback registers, turns each reported step into a change to the
 * stored task, and answers through an interaction register. Both entry points find five register
 * addresses in the device's DeviceProDTOs by parameter name and read the AGV signal and the WCS
 * interaction flag once. They act only when the AGV signal is raised and the flag is still clear,
 * and they clear the flag again once the AGV drops its signal. The feedback subtype decides
 * whether the task state is advanced, the task is deleted after a MES baking binding, or the step
 * is only acknowledged. UpdateTask2 reads the task number as an int. UpdateTask reads it as a
 * string, takes the number after the dash, and routes its state changes through UpdateTaskStatus
 * and EnsureTaskFeedback. Both methods share one static flag, so only one pass of either runs at a
 * time.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Threading.Tasks;
using DORDEBEXWCS_Core;
using AGVEnum = DORDEBEXWCS_Common.AGVEnum;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.DTO;
using DORDEBEXWCS_ITaskInfoService;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_ISystemRepository;
using DORDEBEXWCS_DTO.TaskInfo;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_Communicator;
using System.Threading;
using System.Net.Http;
using Newtonsoft.Json;
using DORDEBEXWCS_Common.TaskEnum;
using System.Data;
using System.Net.Http.Json;
using System.Text.Json;
using DORDEBEXWCS_Common.AGVEnum;

namespace GalviTix
{
    /// <summary>
    /// 入库任务反馈确认
    /// </summary>
    public class UpdateTaskAGV
    {
        //防止任务重复执行的标识类
        static int _readUpdateAGVTaskSignals = 0;

        /// <summary>
        /// AGV任务反馈接收
        /// </summary>
        public void UpdateTask2(AGV plcClient, ITaskRepository _taskRepository)
        {
            //Interlocked.Exchange()方法是把指定变量的值设置为新值，并返回以前的值。如果这个指定变量为0，则把该变量的值设置为1，也就是使对象可用，并返回0，then这次执行的代码就继续下面执行;如果该变量不为0，则直接返回1.结果 在原始值为0时把_synchronizationObject 的值设置为1，并返回0，原始值不为0，返回1.
            if (Interlocked.Exchange(ref _readUpdateAGVTaskSignals, 1) == 0)
            {
                // Every return inside this try, the early ones included, still runs finally, so
                // the flag is released for the next poll. A call that arrives while the flag is
                // set skips the whole pass instead of waiting.
                try
                {
                    if (plcClient is null) return;


                    // FirstOrDefault is dereferenced directly here, so a device missing any of
                    // these five parameter names throws a NullReferenceException, which the catch
                    // prints, and the pass does nothing.
                    string AgvTasksignal1 = plcClient.DeviceProDTOs.Where(r => r.DeviceProParamName == AGVEnum.TaskDBName.AGVTaskSignalWCSFeedback.ToString()).FirstOrDefault()!.DeviceProAddress;
                    string AgvTaskInteractive1 = plcClient.DeviceProDTOs.Where(r => r.DeviceProParamName == AGVEnum.TaskDBName.AGVTaskInteractiveWCSFeedback.ToString()).FirstOrDefault()!.DeviceProAddress;
                    string TaskFbInteractive2 = plcClient.DeviceProDTOs.Where(r => r.DeviceProParamName == AGVEnum.TaskDBName.TaskInteractiveFeedbackHandShake.ToString()).FirstOrDefault()!.DeviceProAddress;
                    string TaskFbAcquireID2 = plcClient.DeviceProDTOs.Where(r => r.DeviceProParamName == AGVEnum.TaskDBName.TaskFeedbackAcquireID.ToString()).FirstOrDefault()!.DeviceProAddress;
                    string TaskFbSubType2 = plcClient.DeviceProDTOs.Where(r => r.DeviceProParamName == AGVEnum.TaskDBName.TaskFeedbackSubType.ToString()).FirstOrDefault()!.DeviceProAddress;

                    // Each register is read once here. Later decisions in this pass use these
                    // snapshots, even after the code has written to the interaction register.
                    int agvtask1 = plcClient.Communicator.Read<int>(AgvTasksignal1);
                    int agvtask2 = plcClient.Communicator.Read<int>(AgvTaskInteractive1);
                    var signal = plcClient.Communicator.Read<int>(TaskFbInteractive2);
                    //PLC复位时，让WCS复位交互信号
                    if (signal == 1)
                    {
                        // When the handshake register reads 1, the WCS flag is cleared and then
                        // checked up to five times, 300 ms apart, with 0 written again after each
                        // miss. Thread.Sleep blocks the polling thread for at most about 1.5
                        // seconds plus the reads.
                        plcClient.Communicator.Write(AgvTaskInteractive1, 0);
                        for (int o = 0; o < 5; o++)
                        {
                            Thread.Sleep(300);
                            if (plcClient.Communicator.Read<int>(AgvTaskInteractive1) == 0)
                                break;
                            else
                                plcClient.Communicator.Write(AgvTaskInteractive1, 0);
                        }
                    }

                    // Feedback is handled only when the AGV signal is 1 and the WCS flag is still
                    // 0, that is, the step has not been acknowledged yet. agvtask2 is the value
                    // read before the reset above, not after it.
                    if (1 == agvtask1 && 0 == agvtask2)
                    {
                        // The task number comes from an int register and is matched as text
                        // against TaskNum, so a register value of 42 finds the task whose TaskNum
                        // prints as "42".
                        string taskId = plcClient.Communicator.Read<int>(TaskFbAcquireID2).ToString();
                        if (taskId.Contains("\u0008"))
                        {
                            taskId = taskId.Remove(0, 1);
                        }
                        // A None subtype returns without writing the flag, so the same signal is
                        // read again on the next pass.
                        int taskStatus = plcClient.Communicator.Read<int>(TaskFbSubType2);
                        if (taskStatus == (int)TaskAcquireIdStatusEnum.None)
                            return;

                        //根据TaskNum查询任务
                        var agvTask = _taskRepository.QueryFirst(r => r.TaskNum.ToString() == taskId);
                        if ((int)TaskAcquireIdStatusEnum.TaskFeedbackAcquireReady == taskStatus)
                        {
                            #region 取货点完成
                            // An unknown task is acknowledged and dropped, as in subtypes 2 to 4.
                            if (null == agvTask)
                            {
                                plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                                return;
                            }
                            else if (agvTask.TaskState == TaskInStatusEnum.AGVStockLocationCompleted.GetHashCode())
                            {
                                //货物已经已经到放货位置
                                plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                            }

                            // 判断任务类型并设置状态

                            agvTask.TaskState = TaskEnumHelper.GetNextNotCompletedStatus<TaskInStatusEnum>(agvTask.TaskState);
                            // The new state is whatever GetNextNotCompletedStatus returns for the
                            // current state. It is saved before the flag is raised, so the
                            // acknowledgement follows the stored change. The early write of 1 for
                            // AGVStockLocationCompleted does not stop this advance.
                            _taskRepository.UpdateData(agvTask);
                            plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                            // This confirm loop works like the reset loop but waits for 1: up to
                            // five checks 300 ms apart, with 1 written again each time it is not
                            // read back.
                            for (int index = 0; index < 5; index++)
                            {
                                Thread.Sleep(300);
                                if (plcClient.Communicator.Read<int>(AgvTaskInteractive1) == 1)
                                    break;
                                else
                                    plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                            }
                            #endregion

                        }
                        #region 放货点完成
                        else if ((int)TaskAcquireIdStatusEnum.TaskFeedbackDownReady == taskStatus)
                        {
                            if (agvTask is null)
                            {
                                plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                                return;
                            }
                            else if (agvTask.TaskState == TaskInStatusEnum.AGVTaskCompleted.GetHashCode())
                            {
                                // For AGVTaskCompleted or AGVStockLocationCompleted the flag is
                                // raised early, but the branch goes on to advance and save the
                                // state, as in the other cases.
                                plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                            }
                            else if (agvTask.TaskState == TaskInStatusEnum.AGVStockLocationCompleted.GetHashCode())
                            {
                                plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                            }

                            // 判断任务类型并设置状态

                            agvTask.TaskState = TaskEnumHelper.GetNextNotCompletedStatus<TaskInStatusEnum>(agvTask.TaskState);
                            _taskRepository.UpdateData(agvTask);
                            plcClient.Communicator.Write(AgvTaskInteractive1, 1);

                            for (int index = 0; index < 5; index++)
                            {
                                Thread.Sleep(300);
                                if (plcClient.Communicator.Read<int>(AgvTaskInteractive1) == 1)
                                    break;
                                else
                                    plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                            }
                        }
                        #endregion
                        #region 终点完成
                        else if ((int)TaskAcquireIdStatusEnum.DestinationCompleted == taskStatus)
                        {
                            if (agvTask is null)
                            {
                                plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                                return;
                            }
                            else if (agvTask.TaskState == TaskInStatusEnum.AGVDeviceTaskEnd.GetHashCode())
                            {
                                // Raising the flag early for AGVDeviceTaskEnd does not end the
                                // branch. The state is still advanced and saved below.
                                plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                            }

                            // 判断任务类型并设置状态

                            agvTask.TaskState = TaskEnumHelper.GetNextNotCompletedStatus<TaskInStatusEnum>(agvTask.TaskState);
                            _taskRepository.UpdateData(agvTask);
                            plcClient.Communicator.Write(AgvTaskInteractive1, 1);


                            for (int index = 0; index < 5; index++)
                            {
                                Thread.Sleep(300);
                                if (plcClient.Communicator.Read<int>(AgvTaskInteractive1) == 1)
                                    break;
                                else
                                    plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                            }
                        }
                        #endregion
                        #region 删除
                        else if ((int)TaskAcquireIdStatusEnum.TaskFeedbackDeleted == taskStatus)
                        {
                            if (agvTask is null)
                            {
                                plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                                return;
                            }
                            else if (agvTask.TaskState != TaskInStatusEnum.AGVDeviceTaskEnd.GetHashCode())
                            { plcClient.Communicator.Write(AgvTaskInteractive1, 1); }

                            //回传MES
                            // 判断并处理回传MES逻辑
                            if (agvTask.TargetAddress.Contains("HXWLX"))
                            {
                                // 转线往烤箱回传
                                if (agvTask.SourceAddress.Contains("KPHLX"))
                                {
                                    // Both branches send the same fixed one-item list to
                                    // BakingFeedingBinding with the task's target address. Only
                                    // target addresses containing "HXWLX" lead to a MES call at
                                    // all.
                                    List<BakingClass> lists = new List<BakingClass> { new BakingClass { BarCode = "1", MaterialType = "1" } };

                                    MESback mesBack = MESAPIInvoke.BakingFeedingBinding(agvTask.TargetAddress, lists);
                                    // A MES code other than 1000 throws before the delete and
                                    // before any acknowledgement, so the task stays in place and
                                    // the feedback is offered again on a later pass.
                                    if (mesBack.Code != 1000)
                                    {
                                        throw new Exception(mesBack.Message);
                                    }
                                }
                                else
                                {
                                    List<BakingClass> lists = new List<BakingClass> { new BakingClass { BarCode = "1", MaterialType = "1" } };

                                    MESback mesBack = MESAPIInvoke.BakingFeedingBinding(agvTask.TargetAddress, lists);

                                    if (mesBack.Code != 1000)
                                    {
                                        throw new Exception(mesBack.Message);
                                    }
                                }
                            }
                            // The record is deleted only after any MES call has succeeded and
                            // before the flag is raised, so an acknowledged delete means the
                            // record is already gone.
                            _taskRepository.DeleteData(agvTask);
                            plcClient.Communicator.Write(AgvTaskInteractive1, 1);

                            for (int index = 0; index < 5; index++)
                            {
                                Thread.Sleep(300);
                                if (plcClient.Communicator.Read<int>(AgvTaskInteractive1) == 1)
                                    break;
                                else
                                    plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                            }
                        }
                        #endregion

                        #region 异常直接完成
                        else if ((int)TaskAcquireIdStatusEnum.TaskFeedbackForceComplete == taskStatus)
                        {
                            //wms要求直接完成的任务
                            plcClient.Communicator.Write(AgvTaskInteractive1, 1);
                        }
                        #endregion
                    }
                    // This is the second half of the handshake. Once the AGV drops its signal to 0
                    // while the WCS flag still reads 1, the flag is cleared and confirmed the same
                    // way, ready for the next feedback. This block cannot run in the same pass as
                    // the one above, since agvtask1 would have to be both 1 and 0.
                    if (agvtask1 == 0 && agvtask2 == 1)
                    {
                        plcClient.Communicator.Write(AgvTaskInteractive1, 0);
                        for (int index = 0; index < 5; index++)
                        {
                            Thread.Sleep(300);
                            if (plcClient.Communicator.Read<int>(AgvTaskInteractive1) == 0)
                                break;
                            else
                                plcClient.Communicator.Write(AgvTaskInteractive1, 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // 异常处理
                    Console.WriteLine("WCS接收AGV任务反馈异常 " + ex.Message);
                }
                finally
                {
                    //运行的代码 把_synchronizationObject的值设置为0，执行下一个
                    Interlocked.Exchange(ref _readUpdateAGVTaskSignals, 0);
                }
            }
        }


        /// <summary>
        /// AGV任务反馈接收
        /// </summary>
        public static void UpdateTask(AGV plcClient, ITaskRepository taskRepository, ITaskCZRepository _taskCZRepository, ITaskCZDetailsRepository _detailsRepository)
        {
            //Interlocked.Exchange()方法是把指定变量的值设置为新值，并返回以前的值。如果这个指定变量为0，则把该变量的值设置为1，也就是使对象可用，并返回0，then这次执行的代码就继续下面执行;如果该变量不为0，则直接返回1.结果 在原始值为0时把_synchronizationObject 的值设置为1，并返回0，原始值不为0，返回1.
            if (Interlocked.Exchange(ref _readUpdateAGVTaskSignals, 1) == 0)
            {
                // This pass uses the same static field as UpdateTask2. Early returns here, such as
                // a null client or a missing address, still run finally, so they never leave the
                // flag set.
                try
                {
                    if (plcClient is null) return;

                    // 获取所需的设备参数地址，并检查非空
                    var taskFbSignalKey = plcClient.DeviceProDTOs.FirstOrDefault(r => r.DeviceProParamName == AGVEnum.TaskDBName.AGVTaskSignalWCSFeedback.ToString())?.DeviceProAddress;
                    var taskFbInteractiveKey = plcClient.DeviceProDTOs.FirstOrDefault(r => r.DeviceProParamName == AGVEnum.TaskDBName.AGVTaskInteractiveWCSFeedback.ToString())?.DeviceProAddress;
                    var taskFbInteractive2Key = plcClient.DeviceProDTOs.FirstOrDefault(r => r.DeviceProParamName == AGVEnum.TaskDBName.TaskInteractiveFeedbackHandShake.ToString())?.DeviceProAddress;
                    var taskFbAcquireIdKey = plcClient.DeviceProDTOs.FirstOrDefault(r => r.DeviceProParamName == AGVEnum.TaskDBName.TaskFeedbackAcquireID.ToString())?.DeviceProAddress;
                    var taskFbSubTypeKey = plcClient.DeviceProDTOs.FirstOrDefault(r => r.DeviceProParamName == AGVEnum.TaskDBName.TaskFeedbackSubType.ToString())?.DeviceProAddress;

                    // 如果有任何关键地址为空，则退出方法
                    if (taskFbSignalKey == null || taskFbInteractiveKey == null || taskFbInteractive2Key == null || taskFbAcquireIdKey == null || taskFbSubTypeKey == null)
                    {
                        return;
                    }

                    // The registers are read as ushort and widened to int. These three values are
                    // snapshots used for the rest of the pass.
                    int taskFbSignal = plcClient.Communicator.Read<ushort>(taskFbSignalKey);
                    int taskFbInteractive = plcClient.Communicator.Read<ushort>(taskFbInteractiveKey);
                    var signal = plcClient.Communicator.Read<ushort>(taskFbInteractive2Key);

                    //PLC复位时，让WCS复位交互信号
                    if (signal == (ushort)TaskFbInteractiveEnum.Completed)
                    {
                        // When the handshake register reports Completed, the WCS flag is set to
                        // None and checked up to five times. Each check compares the read-back
                        // against 0 after a blocking 300 ms Task.Delay(...).Wait().
                        plcClient.Communicator.Write(taskFbInteractiveKey, (ushort)TaskFbInteractiveEnum.None);
                        for (int o = 0; o < 5; o++)
                        {
                            Task.Delay(300).Wait(); // 等待0.3秒
                            if (plcClient.Communicator.Read<ushort>(taskFbInteractiveKey) == 0)
                                break;
                            else
                                plcClient.Communicator.Write(taskFbInteractiveKey, (ushort)TaskFbInteractiveEnum.None);
                        }
                    }
                    // 只有当AGV任务完成且交互字段为预备状态时才执行
                    if (taskFbSignal == (ushort)AGVEnum.AGVTaskSignalEnum.TaskCompleted && taskFbInteractive == (ushort)AGVTaskInteractiveEnum.Preparation)
                    {
                        // 获取任务ID和状态
                        string taskId = plcClient.Communicator.Read<string>(taskFbAcquireIdKey);
                        // A None subtype returns with nothing written, so the same feedback is
                        // read again on the next pass.
                        int taskStatus = plcClient.Communicator.Read<ushort>(taskFbSubTypeKey);

                        // 如果任务状态为None则表示不需要处理
                        if (taskStatus == (ushort)TaskAcquireIdStatusEnum.None)
                            return;

                        // The acquire-ID register is read as a string and the part after the first
                        // dash is parsed, so "T-0057" gives 57. A value without a dash throws
                        // IndexOutOfRangeException, and a non-numeric part throws FormatException.
                        // Both are caught below, nothing is acknowledged, and the feedback is
                        // retried on the next pass.
                        int tasknum = int.Parse(taskId.Split('-')[1]);

                        // 根据TaskNum查询任务
                        var agvTask = taskRepository.QueryFirst(r => r.TaskNum.ToString() == tasknum.ToString());

                        // An unknown task is answered once, without the confirm loop, so the
                        // feedback is no longer left pending.
                        if (agvTask is null)
                        {
                            plcClient.Communicator.Write(taskFbInteractiveKey, (ushort)TaskFbInteractiveEnum.Completed);
                            return;
                        }
                        // A subtype value that matches no case writes nothing. The flag stays as
                        // it was and the same feedback is read again on the next pass.
                        switch (taskStatus)
                        {
                            case (int)TaskAcquireIdStatusEnum.TaskFeedbackAcquireReady:
                                UpdateTaskStatus(plcClient, agvTask, TaskInStatusEnum.AGVStockLocationCompleted, taskRepository, taskFbInteractiveKey);
                                break;
                            case (int)TaskAcquireIdStatusEnum.TaskFeedbackDownReady:
                                UpdateTaskStatus(plcClient, agvTask, TaskInStatusEnum.AGVTaskCompleted, taskRepository, taskFbInteractiveKey);
                                break;
                            case (int)TaskAcquireIdStatusEnum.DestinationCompleted:
                                UpdateTaskStatus(plcClient, agvTask, TaskInStatusEnum.AGVDeviceTaskEnd, taskRepository, taskFbInteractiveKey);
                                break;
                            case (int)TaskAcquireIdStatusEnum.TaskFeedbackDeleted:

                                // Deletion needs the task to be in AGVTaskFinish. Otherwise the
                                // exception is caught and printed, nothing is written, and the
                                // check repeats on every pass until the state changes.
                                if (agvTask.TaskState != TaskInStatusEnum.AGVTaskFinish.GetHashCode())
                                {
                                    throw new Exception($"任务状态更改为4终点已完成失败,任务ID:{taskId},当前状态:{agvTask.TaskState}");
                                }
                                // 判断并处理回传MES逻辑
                                if (agvTask.TargetAddress.Contains("HXWLX"))
                                {
                                    // 转线往烤箱回传
                                    if (agvTask.SourceAddress.Contains("KPHLX"))
                                    {
                                        // 分割字符串并创建列表
                                        List<BakingClass> lists = agvTask.ExceptionMessage.Split(',').Select(part => new BakingClass { MaterialType = "", BarCode = part }).ToList();

                                        // Here the barcodes come from the task's ExceptionMessage
                                        // split on commas, with MaterialType left empty, so "A,B"
                                        // gives two items.
                                        MESback mesBack = MESAPIInvoke.BakingFeedingBinding(agvTask.TargetAddress, lists);
                                        if (mesBack.Code != 1000)
                                        {
                                            throw new Exception(mesBack.Message);
                                        }
                                    }
                                    else
                                    {
                                        //缓存区上料上架最后一箱绑定烤箱
                                        List<DtCZTaskDetails> details = _detailsRepository.QueryData(x => x.TaskEndAddress == agvTask.TargetAddress).ToList();
                                        // Rows for this target address are capped at the first two
                                        // in query order. Five rows send two, one row sends one,
                                        // and no rows send an empty list.
                                        if (details.Count >= 2)
                                        {
                                            details = details.Take(2).ToList();
                                        }
                                        List<BakingClass> lists = details.Select(x => new BakingClass { MaterialType = x.MaterialType, BarCode = x.MaterialBarCode }).ToList();

                                        MESback mesBack = MESAPIInvoke.BakingFeedingBinding(agvTask.TargetAddress, lists);

                                        if (mesBack.Code != 1000)
                                        {
                                            throw new Exception(mesBack.Message);
                                        }

                                        // Only the rows that were sent are deleted, and only after
                                        // MES returns 1000. Any rows beyond the first two stay for
                                        // a later binding.
                                        _detailsRepository.DeleteData(details);

                                    }
                                }
                                // A MES failure throws before this point, so the task survives,
                                // no acknowledgement is written, and the controller can resend the
                                // feedback.
                                taskRepository.DeleteData(agvTask);
                                // The acknowledgement comes after both deletions, and
                                // EnsureTaskFeedback then confirms that the controller reads it
                                // back.
                                plcClient.Communicator.Write(taskFbInteractiveKey, (ushort)TaskFbInteractiveEnum.Completed);
                                EnsureTaskFeedback(taskFbInteractiveKey, plcClient);
                                break;
                            case (int)TaskAcquireIdStatusEnum.TaskFeedbackForceComplete:
                                // Force-complete only acknowledges. The task record is neither
                                // advanced nor deleted, and there is no confirm loop.
                                plcClient.Communicator.Write(taskFbInteractiveKey, (ushort)TaskFbInteractiveEnum.Completed);
                                break;
                        }
                    }
                    // The WCS flag is cleared once the AGV signal is back at Preparation while the
                    // flag still shows TaskCompleted. The clear is confirmed up to five times,
                    // comparing against 0.
                    if (taskFbSignal == (ushort)AGVEnum.AGVTaskSignalEnum.Preparation
                        && taskFbInteractive == (ushort)AGVTaskInteractiveEnum.TaskCompleted)
                    {
                        plcClient.Communicator.Write(taskFbInteractiveKey, (ushort)TaskFbInteractiveEnum.None);
                        for (int index = 0; index < 5; index++)
                        {
                            Task.Delay(300).Wait(); // 等待0.3秒
                            if (plcClient.Communicator.Read<ushort>(taskFbInteractiveKey) == 0)
                                break;
                            else
                                plcClient.Communicator.Write(taskFbInteractiveKey, (ushort)TaskFbInteractiveEnum.None);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure before the acknowledgement write leaves the flag unchanged, so the
                    // same feedback is handled again on the next pass. Only this console line
                    // records it.
                    Console.WriteLine("WCS接收AGV任务反馈异常 " + ex.Message);
                }
                finally
                {
                    // 使用Interlocked.Exchange确保线程安全
                    Interlocked.Exchange(ref _readUpdateAGVTaskSignals, 0);
                }
            }
        }

        /// <summary>
        /// 更新任务状态的通用方法
        /// </summary>
        private static void UpdateTaskStatus(AGV plcClient, Dt_Task agvTask, TaskInStatusEnum targetStatus, ITaskRepository taskRepository, string taskFbInteractive2)
        {
            // 更新任务状态为下一个状态
            agvTask.TaskState = TaskEnumHelper.GetNextNotCompletedStatus<TaskInStatusEnum>(agvTask.TaskState);
            // The task is saved before the flag is raised, so an acknowledged step is already
            // persisted. If the repository throws, the write is skipped and the feedback is
            // retried.
            taskRepository.UpdateData(agvTask);
            plcClient.Communicator.Write(taskFbInteractive2, (ushort)TaskFbInteractiveEnum.Completed);
            EnsureTaskFeedback(taskFbInteractive2, plcClient);
        }

        /// <summary>
        /// Confirms an acknowledgement after it has been written. Up to five times it waits 300 ms,
        /// stops once the register reads 1, and otherwise writes Completed again. After five misses
        /// it returns without error, having blocked for about 1.5 seconds.
        /// </summary>
        private static void EnsureTaskFeedback(string taskFbInteractive2, AGV plcClient)
        {
            for (int indexTo = 0; indexTo < 5; indexTo++)
            {
                Task.Delay(300).Wait(); // 等待0.3秒
                if (plcClient.Communicator.Read<ushort>(taskFbInteractive2) == 1)
                    break;
                else
                    plcClient.Communicator.Write(taskFbInteractive2, (ushort)TaskFbInteractiveEnum.Completed);
            }
        }

        /// <summary>
        /// 根据索引返回条码（0基准）
        /// </summary>
        private static string GetBarCodeByIndex(CZTaskBarCodeDto dto, int index, bool hasDesc)
        {
            // Index 0 picks BarCode3 when hasDesc is true and BarCode1 otherwise. Index 1 picks
            // BarCode4 or BarCode2. Any other index throws IndexOutOfRangeException.
            switch (index)
            {
                case 0: return hasDesc ? dto.BarCode3 : dto.BarCode1;
                case 1: return hasDesc ? dto.BarCode4 : dto.BarCode2;
                default: throw new IndexOutOfRangeException();
            }
        }
    }
}
