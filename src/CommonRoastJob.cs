/*
 * Copies signals between a roasting device's communicator and an AGV's communicator each time
 * Quartz fires the job. Execute takes the CommonRoast from the job data, picks the AGV by a name
 * built from the device code, and takes the first number in the device name. It passes that number
 * and a pole flag to GetDoubleValues, which returns 24 DB1002 offsets. DeviceInteraction uses
 * those offsets in a fixed order: it writes roaster inputs to the AGV, then reads AGV values and
 * writes them into roaster registers.
 */
using Quartz;
using DORDEBEXWCS_QuartzJob;
using Microsoft.Extensions.DependencyInjection;
using System.Text.RegularExpressions;
using System;
using Newtonsoft.Json;
namespace GalviTix
{
    internal class CommonRoastJob : JobBase, IJob
    {
        public CommonRoastJob()
        { }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                CommonRoast roast = (CommonRoast)context.JobDetail.JobDataMap.Get("JobParams");
                AGV agv = null;
                if (roast == null)
                {
                    throw new Exception("未找到烘烤设备参数。");
                }

                // Any device code containing "FJ" selects the device named "负极AGV"; every other
                // code selects "正极AGV".
                var position = roast.DeviceCode.Contains("FJ") ? "负极" : "正极";
                string agvName = position + "AGV";
                IDevice device = Storage.Devices.FirstOrDefault(x => x.DeviceName == agvName);
                if (device != null)
                    agv = (AGV)device;
                else
                {
                    throw new Exception("未找到AGV设备参数。");
                }
                // 使用正则表达式从字符串中提取数字
                MatchCollection matches = Regex.Matches(roast.DeviceName, @"\d+");
                // Only the first run of digits counts, so a name such as "A12B3" gives 12. A run
                // too long for int makes int.Parse throw, and the catch below ends the run.
                if (matches.Count == 0)
                {
                    throw new Exception("No number found in device name.");
                }

                // 获取第一个匹配项并将其转换为整数
                int number = int.Parse(matches[0].Value);
   
                // The pole flag is taken from the device name containing "正极", independently of
                // the device code that chose the AGV above.
                List<double> doubleValues = GetDoubleValues(roast.DeviceName.Contains("正极"), number);
                DeviceInteraction(roast, agv, doubleValues);

            }
            catch (Exception ex)
            {
                // Errors are only printed, and the returned task still completes normally, so
                // Quartz does not see the run as failed.
                Console.WriteLine(ex.Message);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Uses each of the 24 offsets exactly once, so doubleValues must hold at least 24 entries.
        /// Entries 0–3 take the bits YC to YF, 4–8 and 13–15 take roaster words, 9–12 and 16–21 are
        /// read as bytes, and 22–23 are read as bits. There is no rollback, so if a call throws
        /// partway, the writes already made stay in place.
        /// </summary>
        public static void DeviceInteraction(CommonRoast roast, AGV agv, List<double> doubleValues)
        {
            var boolValues = new bool[] { roast.Communicator.Read<bool>("YC"), roast.Communicator.Read<bool>("YD"), roast.Communicator.Read<bool>("YE"), roast.Communicator.Read<bool>("YF") };
            for (int i = 0; i < boolValues.Length; i++)
            {

                agv.Communicator.Write<bool>($"DB1002.{doubleValues[i]}", boolValues[i]);

            }
            #region c20004
            var shorts = new short[] { roast.Communicator.Read<short>("D1960"), roast.Communicator.Read<short>("D15"), roast.Communicator.Read<short>("D1961"), roast.Communicator.Read<short>("D1950"), roast.Communicator.Read<short>("D1951") };
            for (int i = 0; i < shorts.Length; i++)
            {
                
                // In the default unchecked context, the cast keeps only the low 8 bits, so 300
                // becomes 44 and -1 becomes 255.
                agv.Communicator.Write<byte>($"DB1002.{doubleValues[i + 4]}", (Byte)shorts[i]);

            }

            var agvProcessCode = agv.Communicator.Read<byte>($"DB1002.{doubleValues[9]}");
            var agv2 = agv.Communicator.Read<byte>($"DB1002.{doubleValues[10]}");
            var agv3 = agv.Communicator.Read<byte>($"DB1002.{doubleValues[11]}");
            var agv4 = agv.Communicator.Read<byte>($"DB1002.{doubleValues[12]}");
            var agv5 = agv.Communicator.Read<bool>($"DB1002.{doubleValues[22]}");
            roast.Communicator.Write<short>("D1940", agvProcessCode);
            roast.Communicator.Write<short>("D1941", agv2);
            roast.Communicator.Write<short>("D1955", agv3);
            roast.Communicator.Write<short>("D1956", agv4);
            roast.Communicator.Write<bool>("M691", agv5);

            #endregion

            #region c20005
            // D1960 is read a second time here instead of reusing the first block's value, so this
            // block writes whatever the register holds at this moment.
            var shorts2 = new short[] { roast.Communicator.Read<short>("D1960"), roast.Communicator.Read<short>("D35"), roast.Communicator.Read<short>("D1962") };
            for (int i = 0; i < shorts2.Length; i++)
            {
                
                agv.Communicator.Write<byte>($"DB1002.{doubleValues[i + 13]}", (Byte)shorts2[i]);

            }
            var agvProcessCode2 = agv.Communicator.Read<byte>($"DB1002.{doubleValues[16]}");
            var agv12 = agv.Communicator.Read<byte>($"DB1002.{doubleValues[17]}");
            var agv13 = agv.Communicator.Read<byte>($"DB1002.{doubleValues[18]}");
            var agv14 = agv.Communicator.Read<byte>($"DB1002.{doubleValues[19]}");
            var agv15 = agv.Communicator.Read<byte>($"DB1002.{doubleValues[20]}");
            var agv16 = agv.Communicator.Read<byte>($"DB1002.{doubleValues[21]}");
            var agv25 = agv.Communicator.Read<bool>($"DB1002.{doubleValues[23]}");
            // This block's process code and step go to D1942 and D1943, two above the first
            // block's D1940 and D1941, as its D1957 and D1958 sit two above D1955 and D1956.
            roast.Communicator.Write<short>("D1942", agvProcessCode2);
            roast.Communicator.Write<short>("D1943", agv12);
            roast.Communicator.Write<short>("D1957", agv13);
            roast.Communicator.Write<short>("D1952", agv14);
            roast.Communicator.Write<short>("D1953", agv15);
            roast.Communicator.Write<short>("D1958", agv16);
            roast.Communicator.Write<bool>("M692", agv25);
            #endregion

        }

        /// <summary>
        /// Picks one of four 24-entry base lists by pole and by whether number is below 3. It then
        /// adds (number - 1) * 400 for numbers below 3, or (number - 3) * 400 otherwise. For
        /// example, positive pole with number 5 adds 800, so 1693.6 becomes 2493.6. Number 2 adds
        /// 400 to the second list, so 8093.6 becomes 8493.6. Numbers 1 and 3 add nothing, and 0
        /// subtracts 400.
        /// </summary>
        private List<double> GetDoubleValues(bool isPositivePole, int number)
        {
            // 基础列表
            List<double> baseValues = isPositivePole
                ? new List<double> { 1693.6, 1693.7, 293.6, 293.7, 1694, 1695, 1696, 1697, 1698, 1794, 1795, 1796, 1797, 294, 295, 296, 394, 395, 396, 397, 398, 399, 1792.2, 392.2 }
                : new List<double> { 4893.6, 4893.7, 5093.6, 5093.7, 4894, 4895, 4896, 4897, 4898, 4994, 4995, 4996, 4997, 5094, 5095, 5096, 5194, 5195, 5196, 5197, 5198, 5199, 4992.2, 5192.2 };

            // 根据序号选择基础列表
            if (number < 3)
            {
                baseValues = isPositivePole
                    ? new List<double> { 8093.6, 8093.7, 3493.6, 3493.7, 8094, 8095, 8096, 8097, 8098, 8194, 8195, 8196, 8197, 3494, 3495, 3496, 3594, 3595, 3596, 3597, 3598, 3599, 8192.2, 3592.2 }
                    : new List<double> { 8893.6, 8893.7, 9093.6, 9093.7, 8894, 8895, 8896, 8897, 8898, 8994, 8995, 8996, 8997, 9094, 9095, 9096, 9194, 9195, 9196, 9197, 9198, 9199, 8992.2, 9192.2 };
            }

            // 计算调整因子
            int adjustmentFactor = (number < 3 ? number - 1 : number - 3) * 400;

            // 调整补偿
            List<double> adjustedValues = baseValues.Select(val => val + adjustmentFactor).ToList();

            return adjustedValues;
        }
    }
}
