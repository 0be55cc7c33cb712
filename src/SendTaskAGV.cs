/*
 * Moves AGV tasks between the task table, the station table and the vehicles. SendAGVTask1 does
 * two steps per call: it posts the oldest newly generated task to the AGVTaskGeneration endpoint
 * and advances its state, then takes the oldest executing task, reserves two free buffer racks for
 * it and sets it back to the generated state so a later call posts it again. SendAGVTask works
 * with one vehicle through its communicator: it clears signals, writes a byte block built by
 * TaskWrite and confirms it through a read/write handshake before advancing the task. Static
 * fields keep clearing state and recorded task numbers across calls.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl;
using System.Linq;
using System.Text;
using DORDEBEX_Core.Enums;
using DORDEBEXWCS_Common.TaskEnum;
using DORDEBEXWCS_Core;
using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_Core.Helper;
using DORDEBEXWCS_DTO.TaskInfo;
using DORDEBEXWCS_ISystemRepository;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.DTO;
using DORDEBEXWCS_Common.AGVEnum;
using static DORDEBEXWCS_Common.TaskEnum.TaskEnumHelper;

namespace GalviTix
{
    public class SendTaskAGV
    {
        /// <summary>
        /// Read once when the type initializes; every task posted by SendAGVTask1 goes to this
        /// address.
        /// </summary>
        public static string url = AppSettings.Configuration["AGVTaskGeneration"];

        /// <summary>
        /// Shared by all vehicles across calls: while true, only the vehicle named in
        /// clearingVehicleName runs the signal-clearing branch of SendAGVTask instead of
        /// dispatching, and the flag resets once its three signals all read 0.
        /// </summary>
        private static bool isClearing = false;
        private static string clearingVehicleName = "";
        /// <summary>
        /// Task numbers already inserted by SendAGVTask, kept for the life of the process.
        /// </summary>
        private static readonly HashSet<int> recordedTaskNums = new HashSet<int>();

        /// <summary>
        /// Each call handles at most one task per step, and both steps share one try block, so an
        /// exception while posting also skips the rack step for that call.
        /// </summary>
        public static void SendAGVTask1(ITaskRepository _taskRepository, IDt_StationinfoRepository _stationinfoRepository) 
        {
            WebResponseContent result = new WebResponseContent();
            try
            {
                // Only the oldest Generate task is posted per call; the others wait for later
                // calls.
                var task = _taskRepository.QueryData(x => x.TaskState == (int)TaskStatusEnum.Generate)
                          .OrderBy(r => r.CreateDate).FirstOrDefault();//按任务创建时间排序

                if (task != null)
                {
                    TaskGenerationDto taskGenerationDto = new TaskGenerationDto();
                    // Only task number, type, floor and the two addresses are sent; the remaining
                    // parameters go as empty strings.
                    taskGenerationDto.taskid = task.TaskNum.ToString();
                    taskGenerationDto.taskType = task.TaskType.ToString();
                    taskGenerationDto.floor = task.Floor.ToString();
                    taskGenerationDto.param1 = task.SourceAddress.ToString();
                    taskGenerationDto.param2 = task.TargetAddress.ToString();
                    taskGenerationDto.param3 = "";
                    taskGenerationDto.param4 = "";
                    taskGenerationDto.param5 = "";
                    taskGenerationDto.param6 = "";
                    taskGenerationDto.param7 = "";
                    taskGenerationDto.param8 = "";
                    taskGenerationDto.param9 = "";
                    // The raw response body is parsed into WebResponseContent; a body that
                    // deserializes to null makes the code check throw, and the catch prints it.
                    var res = HttpHelper.Post(url, taskGenerationDto.ToJson());

                    result = JsonConvert.DeserializeObject<WebResponseContent>(res);
                    // Only code 200 advances the task; any other code leaves it in Generate, so
                    // the same task is posted again on the next call.
                    if (result.code == 200)
                    {
                        DORDEBEXWCS_Core.Tool.WriteLog.Info("任务下发成功").Write($"任务号{task.TaskNum}", "任务下发成功");
                        // State moves to the next not-completed status of the inbound status enum,
                        // and Dispatchertime records when it was sent.
                        task.TaskState = TaskEnumHelper.GetNextNotCompletedStatus<TaskInStatusEnum>(task.TaskState);
                        task.Dispatchertime = DateTime.Now;
                        _taskRepository.UpdateData(task);

                    }
                    else
                    {
                        DORDEBEXWCS_Core.Tool.WriteLog.Info("任务下发失败").Write($"任务号{task.TaskNum}，信息{result.Message}", "任务下发失败");
                        //任务下发失败
                        WebResponseContent.Instance.Error(result.Message ?? "");
                    }
                }
                Thread.Sleep(100);
                // Oldest Executing task; its racks are chosen from the same Remark and Area as its
                // source station.
                var task1 = _taskRepository.QueryData(x => x.TaskState == (int)TaskStatusEnum.Executing)
                          .OrderBy(r => r.CreateDate).FirstOrDefault();//按任务创建时间排序
                if (task1 != null)
                {
                    //选择缓存站配
                    var station = _stationinfoRepository.QueryFirst(x => x.StationCode == task1.SourceAddress);
                    // If no station matches the source address, station is null and this line
                    // throws into the catch. Take(2) yields at most two free, enabled racks.
                    var kcstation = _stationinfoRepository.QueryData(x => x.Location_state == (int)LocationStatusEnum.Free && x.Enable == true && x.Remark == station.Remark && x.Area == station.Area).Take(2).ToList();
                    // This value becomes the task's TaskType before it is posted again: 32 when
                    // the source area contains "A区", otherwise 128.
                    int traytype = 0;
                    if (station.Area.Contains("A区"))
                    {
                        traytype = 32;
                    }
                    else
                    {
                        traytype = 128;
                    }
                    // With zero or one rack found, the task stays Executing with nothing reserved
                    // and is tried again on a later call.
                    if (kcstation.Count < 2)
                    {
                        throw new Exception("未找到两个可用的空缓存架");
                    }
                    // 提取 StationCode 列表
                    var stationCodes = kcstation.Select(s => s.StationCode).ToList();
                    // 查询是否有 SourceAddress 或 TargetAddress 在 stationCodes 中
                    var checkTask = _taskRepository.QueryData(x => stationCodes.Contains(x.SourceAddress) || stationCodes.Contains(x.TargetAddress)).ToList();

                    // 检查是否包含任意一个 stationCode
                    bool containsAny = checkTask.Any();
                    // Any existing task naming either rack as source or target cancels the
                    // assignment before either rack is reserved.
                    if (containsAny)
                    {
                        throw new Exception("缓存架已有任务");
                    }
                    // Marking both racks ToBeWarehousedSoon takes them out of the free-rack query
                    // above, so another task cannot pick them.
                    kcstation[0].Location_state = (int)LocationStatusEnum.ToBeWarehousedSoon;
                    _stationinfoRepository.UpdateData(kcstation[0]);
                    kcstation[1].Location_state = (int)LocationStatusEnum.ToBeWarehousedSoon;
                    _stationinfoRepository.UpdateData(kcstation[1]);
                    // Target and next address become both rack codes joined by "||", so racks "R1"
                    // and "R2" give "R1||R2".
                    task1.TargetAddress = string.Join("||", kcstation.Select(s => s.StationCode));
                    task1.NextAddress = string.Join("||", kcstation.Select(s => s.StationCode));
                    // Setting the state back to Generate hands the task to the posting step, which
                    // sends it with the new target and tray type on a later call.
                    task1.TaskState = (int)TaskStatusEnum.Generate;
                    task1.TaskType = traytype;
                    _taskRepository.UpdateData(task1);
                }

            }
            catch (Exception ex)
            {
                // An error in either step ends the call and is printed to the console.
                Console.WriteLine($"发生错误: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles one vehicle per call: the insert pass for unrecorded Generate tasks runs first,
        /// even when agv is null, then the signal handshake with that vehicle.
        /// </summary>
        public static void SendAGVTask(AGV agv, ITaskRepository _taskRepository)
        {

            #region 管理车
            string connectionString = "Data Source=.;Initial Catalog=DORDEBEXWCS_ObleTixNew;User ID=sa;Password=YOUR_PASSWORD;Integrated Security=False;Connect Timeout=30;Encrypt=False;TrustServerCertificate=False;ApplicationIntent=ReadWrite;MultiSubnetFailover=False";
            
            // Each state-200 task is inserted once; the task numbers already inserted are kept
            // across calls and skipped.
            var glce = _taskRepository.QueryData(x => x.TaskState == (int)TaskStatusEnum.Generate);//管理车
            foreach (var item in glce.Where(x => !recordedTaskNums.Contains(x.TaskNum)))
            {
                // SQL 插入语句
                string insertQuery = "INSERT INTO Dt_Stationinfo (StationCode, Location_state,Area,Enable,LastUpdateTime,Remark) VALUES (@StationCode, @Location_state,@Area,@Enable,@LastUpdateTime,@Remark)";

                // Each insert opens its own connection; on an error the number is not recorded, so
                // the insert is tried again on the next call.
                try
                {
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        connection.Open();

                        using (SqlCommand insertCommand = new SqlCommand(insertQuery, connection))
                        {
                            // 添加参数
                            insertCommand.Parameters.AddWithValue("StationCode", item.TaskNum);
                            insertCommand.Parameters.AddWithValue("Location_state", item.TaskNum);
                            insertCommand.Parameters.AddWithValue("Area", item.Roadway);
                            insertCommand.Parameters.AddWithValue("Enable", item.TaskNum);
                            insertCommand.Parameters.AddWithValue("LastUpdateTime", DateTime.Now);
                            insertCommand.Parameters.AddWithValue("Remark", item.Roadway);
                            insertCommand.Parameters.AddWithValue("Creater", "WCS");
                            insertCommand.Parameters.AddWithValue("CreateDate", DateTime.Now);


                            // 执行插入操作
                            int rowsAffected = insertCommand.ExecuteNonQuery();
                            recordedTaskNums.Add(item.TaskNum);
                            Console.WriteLine($"成功插入 {rowsAffected} 行数据");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"发生错误: " + ex.Message);
                }
            }
            #endregion 管理车
            
            if (agv == null
                ) return;

            // The five signal addresses are looked up by parameter name in the device's property
            // list; if any is missing, the vehicle is skipped before any read.
            var addressread1 = agv.DeviceProDTOs.FirstOrDefault(r => r.DeviceProParamName == TaskDBName.AGV车辆上线.ToString())?.DeviceProAddress;
            var addressread2 = agv.DeviceProDTOs.FirstOrDefault(r => r.DeviceProParamName == TaskDBName.AGV车检测信号1.ToString())?.DeviceProAddress;
            var addressread3 = agv.DeviceProDTOs.FirstOrDefault(r => r.DeviceProParamName == TaskDBName.AGV车检测信号2.ToString())?.DeviceProAddress;
            var addressread4 = agv.DeviceProDTOs.FirstOrDefault(r => r.DeviceProParamName == TaskDBName.AGV申请确认.ToString())?.DeviceProAddress;
            var addressread5 = agv.DeviceProDTOs.FirstOrDefault(r => r.DeviceProParamName == TaskDBName.AGV任务.ToString())?.DeviceProAddress;
            if(addressread1 == null
                || addressread2 == null
                || addressread3 == null
                || addressread4 == null
                || addressread5 == null
                )
            {
                return;
            }

            try
            {
                // The four status words are read once here; later checks use these values except
                // where a signal is read again after a wait.
                var AGVstate1 = agv.Communicator.Read<short>(addressread1);
                var AGVstate2 = agv.Communicator.Read<short>(addressread2);
                var AGVstate3 = agv.Communicator.Read<short>(addressread3);
                var AGVstate4 = agv.Communicator.Read<short>(addressread4);
               
                // While clearing this vehicle, any nonzero value among the first three signals
                // makes it write 1 to the third, wait 2 s, and if that reads back 1, write 0 to
                // the third and second; the call then returns without dispatching.
                if (isClearing && clearingVehicleName == agv.DeviceName)
                {
                    if (AGVstate2 != 0 || AGVstate3 != 0 || AGVstate1 != 0)
                    {
                        agv.Communicator.Write(addressread3, (ushort)1);
                        Task.Delay(2000).Wait();
                        AGVstate3 = agv.Communicator.Read<short>(addressread3);
                        if (AGVstate3 == 1)
                        {
                            agv.Communicator.Write(addressread3, (ushort)0);
                            agv.Communicator.Write(addressread2, (ushort)0);
                            Task.Delay(2000).Wait();
                        }
                        return;
                    }
                    else { isClearing = false; clearingVehicleName = ""; }
                }
                // When the confirmation word is 1, the second signal is set to 0 and read again up
                // to five times at 300 ms intervals (about 1.5 s), writing 0 again each time; the
                // call goes on even if it never reads 0.
                if ( AGVstate4 == 1)
                {
                    agv.Communicator.Write(addressread2, (ushort)0);
                    for (int i = 0; i < 5; i++)
                    {
                        Task.Delay(300).Wait();
                        var s = agv.Communicator.Read<short>(addressread2);
                        if (s == 0)
                        {
                            break;
                        }
                        agv.Communicator.Write(addressread2, (ushort)0);
                    }
                }

                // A new task is sent only when the first two signals, as read at the start of the
                // call, are both 0.
                if (AGVstate1 == 0 && AGVstate2 == 0)
                {
                    // Oldest Generate task of type 100 whose Roadway names this vehicle; among
                    // equal CreateDate values the higher Grade comes first.
                    var task = _taskRepository.QueryData(r => r.TaskState == (int)TaskStatusEnum.Generate
                        && r.Roadway == agv.DeviceName
                        && r.TaskType == 100
                        )
                     .OrderBy(r => r.CreateDate).ThenByDescending(r => r.Grade).FirstOrDefault();
                    if (task != null)
                    {
                        var content = TaskWrite(agv,task,AGVJobEnum.搬运车载货搬运);
                        Task.Delay(1000).Wait();
                        // TaskWrite sends the number as "KH-<TaskNum>", so the second part after
                        // '-' must equal the task number, e.g. "KH-1024" gives "1024"; a string
                        // without '-' throws IndexOutOfRangeException, which the catch prints.
                        if (agv.Communicator.Read<string>(addressread5).Split('-')[1] != task.TaskNum.ToString())
                        {
                            throw new Exception($"给AGV写入任务失败,任务号{task.TaskNum}");
                        }
                        if (string.IsNullOrEmpty(content))//无错误写入成功
                        {
                            
                            // Handshake: write 1 to the second signal, wait 1 s and read the
                            // first. A reply of 1 or 11 is followed by writing 0, waiting 2 s and
                            // requiring the first signal back at 0; only then is the task
                            // advanced, by the inbound status enum for 1 and the outbound one for
                            // 11. Any other reply throws and leaves the task in Generate.
                            agv.Communicator.Write(addressread2, (ushort)1);
                            Task.Delay(1000).Wait();
                            var acceptReply = agv.Communicator.Read<short>(addressread1);
                            if (acceptReply == 1)
                            {
                                agv.Communicator.Write(addressread2, (ushort)0);
                                Task.Delay(2000).Wait();
                                if (agv.Communicator.Read<short>(addressread1) == 0)
                                {
                                    task.TaskState = TaskEnumHelper.GetNextNotCompletedStatus<TaskInStatusEnum>(task.TaskState);
                                    task.Dispatchertime = DateTime.Now;
                                    _taskRepository.UpdateData(task);
                                }
                                else
                                {
                                    throw new Exception($"给AGV写入任务确认0失败,任务号{task.TaskNum}");
                                }
                                    
                            }
                            else if (acceptReply == 11)
                            {
                                agv.Communicator.Write(addressread2, (ushort)0);
                                Task.Delay(2000).Wait();
                                if (agv.Communicator.Read<short>(addressread1) == 0)
                                {
                                    task.TaskState = TaskEnumHelper.GetNextNotCompletedStatus<TaskOutStatusEnum>(task.TaskState);
                                    task.Dispatchertime = DateTime.Now;
                                    _taskRepository.UpdateData(task);
                                }
                                else
                                {
                                    throw new Exception($"给AGV写入任务异常确认0失败,任务号{task.TaskNum}");
                                }
                                
                            }
                            else
                            {
                                throw new Exception($"给AGV写入任务确认1失败,任务号{task.TaskNum}");
                            }
                        }
                        else
                        {
                            throw new Exception($"给AGV写入任务失败,任务号{task.TaskNum} {content}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"发生错误: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _readSendAGVTaskSignals, 0);
            }
        }

        private static int _readSendAGVTaskSignals = 0;
        /// <summary>
        /// Builds one byte block and writes it to "DB1000.0" through the vehicle's communicator;
        /// returns an empty string on success and an error text when Write returns false, which
        /// SendAGVTask tests with IsNullOrEmpty.
        /// </summary>
        public static string TaskWrite(AGV client, Dt_Task agvTask, AGVJobEnum jobEnum)
        {
            List<byte> task = new List<byte>();
            // Text fields are laid out as capacity byte, length byte, text, then zeros up to the
            // capacity. Task 123 gives "KH-123" of length 6, so the block is 30, 6, six text bytes
            // and 24 zeros: 32 bytes. Padding is added only while the length is below the
            // capacity; longer text is kept whole, and a length over 255 makes Convert.ToByte
            // throw.
            string taskNum = "KH-" + agvTask.TaskNum;
            List<byte> taskNumberVar = Encoding.Default.GetBytes(taskNum).ToList();
            taskNumberVar.Insert(0, (byte)30);//数据区域长度
            taskNumberVar.Insert(1, Convert.ToByte(taskNum.Length));
            for (int i = 0; i < 30 - taskNum.Length; i++)
            {
                taskNumberVar.Add(0x00);//空位用0填充至30
            }
            task.AddRange(taskNumberVar);

            // Source and target addresses use the same layout with capacity 20, giving 22-byte
            // blocks; a null address throws when encoded.
            List<byte> Source_address = Encoding.Default.GetBytes(agvTask.SourceAddress).ToList();
            Source_address.Insert(0, 20);//源义地址数据区域长度，固定为20
            Source_address.Insert(1, Convert.ToByte(agvTask.SourceAddress.Length));
            for (int i = 0; i < 20 - agvTask.SourceAddress.Length; i++)
            {
                Source_address.Add(0x00);
            }
            task.AddRange(Source_address);

            List<byte> Destination_address = Encoding.Default.GetBytes(agvTask.TargetAddress).ToList();
            Destination_address.Insert(0, 20);//目标地址数据区域长度,固定为20
            Destination_address.Insert(1, Convert.ToByte(agvTask.TargetAddress.Length));
            for (int i = 0; i < 20 - agvTask.TargetAddress.Length; i++)
            {
                Destination_address.Add(0x00);
            }
            task.AddRange(Destination_address);

            // BitConverter gives host byte order; reversing puts the high byte first on a
            // little-endian host, so 1 is sent as 00 01.
            byte[] byteArray1 = BitConverter.GetBytes((UInt16)1);
            Array.Reverse(byteArray1);
            task.AddRange(byteArray1);

            //载货条码1
            List<byte> bild = Encoding.Default.GetBytes(agvTask.Barcode!).ToList();
            // The barcode uses capacity 30, giving a 32-byte block; a null Barcode throws here.
            bild.Insert(0, (byte)30);
            bild.Insert(1, Convert.ToByte(agvTask.Barcode!.Length));
            for (int i = 0; i < 30 - agvTask.Barcode!.Length; i++)//空位用0填充至30
            {
                bild.Add(0x00);
            }
            task.AddRange(bild);//条码1

            byte[] byteArray2 = BitConverter.GetBytes((UInt16)1);
            Array.Reverse(byteArray2);
            task.AddRange(byteArray2);

            // The job kind is the last 16-bit field, high byte first; with all text within
            // capacity the block is 32 + 22 + 22 + 2 + 32 + 2 + 2 = 114 bytes.
            byte[] byteArray = BitConverter.GetBytes((UInt16)jobEnum);
            Array.Reverse(byteArray);
            task.AddRange(byteArray);

            if (!client.Communicator.Write("DB1000.0", task.ToArray()))
            {
                return "AGV发送任务失败";
            }

            return "";
        }
    }
}
