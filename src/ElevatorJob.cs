/*
 * Relays handshake signals between an elevator and two AGVs on each Quartz run. Each value is read
 * on one device and written unchanged to the matching address on the other. Execute takes the
 * elevator from JobParams, finds the AGVs named "正极AGV" and "负极AGV" in Storage.Devices, builds two
 * parallel address lists for each, and hands them to DeviceInteraction. Index i on the elevator
 * side pairs with index i on the AGV side. The positive AGV swaps one value in each direction,
 * while the negative AGV walks a fixed table of groups that each copy one or two values one way,
 * ending with the block at indices 18 to 23.
 */
using AutoMapper;
using Newtonsoft.Json;
using Quartz;
using Quartz.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORDEBEXWCS_Core.Extensions;
using DORDEBEXWCS_Core.Helper;
using DORDEBEXWCS_Core.Utilities;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.Service;
using static DORDEBEXWCS_QuartzJob.CommonRoast;

namespace GalviTix
{
    public class ElevatorJob : JobBase, IJob
    {
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Errors are rethrown to Quartz, so a failing read or write ends the run and any AGV later
        /// in the list is not served in it.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                // 提升机配置和初始化
                AGV elevatorInitAgv = null;
                
                // 获取提升机设备并转换为 CommonRoast 类型
                if (context.JobDetail.JobDataMap.Get("JobParams") is not CommonRoast elevator)
                {
                    // Thrown before any AGV is handled; the catch below rethrows it.
                    throw new Exception($"未找到提升机设备参数。");
                }
                // 首先定义支持的AGV名称列表
                var agvList = new List<string>();
                agvList.Add("正极AGV");
                agvList.Add("负极AGV");
                // The positive AGV is handled before the negative one. elevatorInitAgv is shared
                // across iterations and overwritten each time a device is found.
                foreach (var agvName in agvList)
                {
                    // 然后在循环中使用该列表进行AGV交互
                    var device = Storage.Devices.FirstOrDefault(x => x.DeviceName == agvName);
                    // Lookup is by DeviceName. The cast below throws InvalidCastException if the
                    // device found is not an AGV.
                    if (device != null)
                    {
                        elevatorInitAgv = (AGV)device;
                    }
                    else
                    {
                        ConsoleHelper.WriteErrorLine($"未找到{agvName}设备参数。", ConsoleColor.Red);
                        // A missing AGV is logged and skipped, and the other one is still handled.
                        continue;
                    }
                    // Both lists are chosen by the same name, so their lengths and index pairing
                    // match: 2 entries for 正极AGV and 24 otherwise.
                    var dbElevatorNames = GetDBElevatorNamesValues(agvName);
                    var dbAGVNames = GetDBAGVNamesValues(agvName);
                    DeviceInteraction(elevator, elevatorInitAgv, dbElevatorNames, dbAGVNames);
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace.
                throw;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// 该方法为提升机设备与AGV设备的信号交互方法
        /// 主要实现了两种AGV类型的信号交互逻辑：正极AGV和负极AGV的交互场景
        /// </summary>
        public static void DeviceInteraction(CommonRoast elevator, AGV agv, List<string> elevatorNames, List<string> agvNames)
        {
            // Only the exact name "正极AGV" takes the positive path; any other AGV name falls
            // through to the negative exchange.
            if (agv.DeviceName == "正极AGV")
            {
                HandlePositiveAGV(elevator, agv, elevatorNames, agvNames);
                return;
            }
            HandleNegativeAGV(elevator, agv, elevatorNames, agvNames);
        }

        /// <summary>
        /// Both reads happen before either write, so each side receives the other's value from
        /// before this exchange. Each list needs at least two entries.
        /// </summary>
        private static void HandlePositiveAGV(CommonRoast elevator, AGV agv, List<string> elevatorNames, List<string> agvNames)
        {
            // ===== 正极AGV交互场景 =====
            // 逻辑：电梯→AGV单向信号传输。当电梯发出信号时，系统读取电梯的位置信号，并将其写入AGV对应的地址
            
            // 从电梯设备读取单个位置信号
            var elevatorSignal = elevator.Communicator.Read(elevatorNames[0], 100);
            // 从AGV设备读取对应的AGV状态信号
            var agvSignal = agv.Communicator.Read(agvNames[1], 100);

            // 将电梯信号写入AGV对应地址
            agv.Communicator.Write(agvNames[0], elevatorSignal);
            // 将AGV信号写入电梯对应地址
            elevator.Communicator.Write(elevatorNames[1], agvSignal);
            
            ConsoleHelper.WriteInfoLine(
                $"正极AGV交互: 写入电梯信号[{Convert.ToHexString(elevatorSignal)}]到{agvNames[0]}，" +
                $"写入AGV信号[{Convert.ToHexString(agvSignal)}]到{elevatorNames[1]}", 
                ConsoleColor.White
            );
        }

        private static void HandleNegativeAGV(CommonRoast elevator, AGV agv, List<string> elevatorNames, List<string> agvNames)
        {
            // ===== 负极AGV交互场景 =====
            // 定义一个信号映射表，用于批量处理AGV与提升机之间的信号交互
            var mapList = new List<(int startIdx, string type, string desc)>
            {
                (0, "E→A", "基础信号交互"),
                (2, "A→E", "状态反馈"),
                (4, "E→A", "设备状态同步"),
                (6, "A→E", "任务指令"),
                (8, "E→A", "位置信息同步"),
                (10, "A→E", "单信号反馈"),
                (11, "A→E", "双信号反馈"),
                (13, "A→E", "单信号反馈"),
                (14, "E→A", "设备状态同步"),
                (16, "A→E", "运行指令"),
                (18, "E→A", "多信号同步"),
                (22, "A→E", "结束信号反馈")
            };

            // Groups run in table order. The regular groups cover indices 0 to 17 exactly once:
            // pairs start at 0, 2, 4, 6, 8, 11, 14 and 16, with single entries at 10 and 13. The
            // entries at 18 and 22 both go to HandleSpecialSignals, which copies indices 18 to 23
            // each time, so that block runs twice per call.
            foreach (var signalMapping in mapList)
            {
                ProcessSignalGroup(elevator, agv, elevatorNames, agvNames, 
                    signalMapping.startIdx, signalMapping.type, signalMapping.desc);
            }
        }

        private static void ProcessSignalGroup(CommonRoast elevator, AGV agv, List<string> elevatorNames, List<string> agvNames,
            int startIdx, string operationType, string description)
        {
            // 检查是否为特殊信号组（18组，22组）
            if (startIdx >= 18)
            {
                HandleSpecialSignals(elevator, agv, elevatorNames, agvNames, startIdx);
                return;
            }

            var signalValues = new List<byte[]>();
            var targetAddresses = new List<string>();

            // Any operationType other than the two arrows copies nothing and logs an empty group.
            if (operationType == "E→A")
            {
                for (int i = 0; i < 2; i++)
                {
                    var currentIdx = startIdx + i;
                    // Only the source list's length is checked and the destination index is used
                    // as is. Both negative lists hold 24 entries, so the indices line up.
                    if (currentIdx >= elevatorNames.Count) break;
                    
                    var elevatorSignal = elevator.Communicator.Read(elevatorNames[currentIdx], 100);
                    agv.Communicator.Write(agvNames[currentIdx], elevatorSignal);
                    signalValues.Add(elevatorSignal);
                    targetAddresses.Add(agvNames[currentIdx]);
                    
                    // Single-signal groups stop after one copy: (10, A→E, 单信号反馈) writes only index
                    // 10, while (11, A→E, 双信号反馈) writes 11 and 12.
                    if (description == "单信号反馈") break;
                }
            }
            else if (operationType == "A→E")
            {
                for (int i = 0; i < 2; i++)
                {
                    var currentIdx = startIdx + i;
                    if (currentIdx >= agvNames.Count) break;
                    
                    var agvSignal = agv.Communicator.Read(agvNames[currentIdx], 100);
                    elevator.Communicator.Write(elevatorNames[currentIdx], agvSignal);
                    signalValues.Add(agvSignal);
                    targetAddresses.Add(elevatorNames[currentIdx]);
                    
                    if (description == "单信号反馈") break;
                }
            }

            // Values are joined with "], [" so that, inside the surrounding brackets of the
            // message, two values print as [AA], [BB].
            var valuesText = string.Join("], [", signalValues.Select(Convert.ToHexString));
            var addressesText = string.Join("，", targetAddresses);
            
            ConsoleHelper.WriteInfoLine(
                $"负极AGV交互({description}): 传输信号组[{valuesText}]到目标地址[{addressesText}]", 
                ConsoleColor.White
            );
        }

        /// <summary>
        /// Reads all four elevator values at 18–21 before writing them to the AGV, then both AGV
        /// values at 22–23 before writing them to the elevator. startIdx does not affect which
        /// indices are used.
        /// </summary>
        private static void HandleSpecialSignals(CommonRoast elevator, AGV agv, List<string> elevatorNames, List<string> agvNames, int startIdx)
        {
            // ===== 18组: 从电梯无销返回去AGV处的有销信号传输 =====
            var firstGroupValues = Enumerable.Range(18, 4)
                .Select(i => elevator.Communicator.Read(elevatorNames[i], 100))
                .ToList();
            
            for (int i = 0; i < 4; i++)
            {
                agv.Communicator.Write(agvNames[18 + i], firstGroupValues[i]);
            }

            // ===== 22组: 负极从AGV到电梯的单个和双个信号返回 =====
            var secondGroupValues = Enumerable.Range(22, 2)
                .Select(i => agv.Communicator.Read(agvNames[i], 100))
                .ToList();
            
            for (int i = 0; i < 2; i++)
            {
                elevator.Communicator.Write(elevatorNames[22 + i], secondGroupValues[i]);
            }
            
            ConsoleHelper.WriteInfoLine(
                $"负极AGV交互(特殊信号组): " +
                $"写入电梯信号[{string.Join(",", firstGroupValues.Select(Convert.ToHexString))}]到AGV，" +
                $"读取AGV信号[{string.Join(",", secondGroupValues.Select(Convert.ToHexString))}]到电梯", 
                ConsoleColor.White
            );
        }

        /// <summary>
        /// For the positive pair, index 0 carries elevator→AGV and index 1 AGV→elevator. In the
        /// negative list, the mapList group covering each index sets its direction.
        /// </summary>
        private List<string> GetDBElevatorNamesValues(string deviceName)
        {
            List<string> elevatorNames = null;
            if (deviceName == "正极AGV")
            {
                elevatorNames = new List<string>
                {
                    "DB1002.1600",  // 来自电梯的信号(单个信号地址)
                    "DB1002.1700"   // 去往电梯的信号(单个信号地址)
                };
            }
            else
            {
                elevatorNames = new List<string>
                {
                    "DB1002.0",
                    "DB1002.600",
                    "DB1002.100",
                    "DB1002.700",
                    "DB1002.1000",
                    "DB1002.1200",
                    "DB1002.1100",
                    "DB1002.1300",
                    "DB1002.1800",  // 电梯→AGV信号(第一组信号)
                    "DB1002.1200",  // 电梯→AGV信号(第二组信号)
                    "DB1002.11400",  // 电梯→AGV信号(第三组信号)
                    "DB1002.1900",
                    "DB1002.2100",
                    "DB1002.2300",
                    "DB1002.2400",
                    "DB1002.2600",
                    "DB1002.2500",
                    "DB1002.2700",
                    "DB1002.2000",
                    "DB1002.2800",
                    "DB1002.3000",
                    "DB1002.2200",
                    "DB1002.2900",
                    "DB1002.3100"
                };
            }
            return elevatorNames;

        }

        /// <summary>
        /// Must stay index-aligned with GetDBElevatorNamesValues for the same device name, because
        /// inserting or removing an entry in one list shifts every later pairing.
        /// </summary>
        private List<string> GetDBAGVNamesValues(string deviceName)
        {
            // 提升机与AGV交互地址
            List<string> agvNames = null;
            if (deviceName == "正极AGV")
            {
                agvNames = new List<string>
                {
                    "DB1002.4000",  // 去往电梯的信号(单个信号地址)
                    "DB1002.4100"   // 来自电梯的信号(单个信号地址)
                };
            }
            else
            {
                agvNames = new List<string>
                {
         
                    "DB1002.200",
                    "DB1002.600",
                    "DB1002.300",
                    "DB1002.700",
                    "DB1002.1000",
                    "DB1002.1400",
                    "DB1002.1100",
                    "DB1002.1500",
                    "DB1002.17800",  // AGV→电梯信号(第一组信号)
                    "DB1002.1400",  // AGV→电梯信号(第二组信号)
                    "DB1002.2200",  // AGV→电梯信号(第三组信号)
                    "DB1002.17900",
                    "DB1002.18100",
                    "DB1002.18300",
                    "DB1002.18400",
                    "DB1002.18600",
                    "DB1002.18500",
                    "DB1002.18700",
                    "DB1002.18000",
                    "DB1002.18800",
                    "DB1002.19000",
                    "DB1002.18200",
                    "DB1002.18900",
                    "DB1002.19100"
                };
            }
            return agvNames;

        }

    }
}
