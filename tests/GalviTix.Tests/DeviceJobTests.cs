/*
 * Runs the device jobs once each against Plant's PLCs and AGVs, or against a pseudo-terminal pair.
 * It also checks the crane point layout and the read-back check of BaseCommunicator.Write. The
 * oven tests share AssertOvenRelay, which takes a table of AGV addresses per oven.
 * ConveyorAndCraneTests also builds its cranes with Crane.
 */
using System.Diagnostics;
using System.Text;
using DORDEBEXWCS_Communicator;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.DTO;
using DORDEBEXWCS_QuartzJob.StackerCrane;
using GalviTix.StackerCraneJob;
using Quartz;
using Xunit;

namespace GalviTix.Tests
{
    public class DeviceJobTests
    {
        /// <summary>
        /// Sets the oven's bits and D-registers and the AGV's answers at the addresses of the
        /// oven's table, runs the job and checks both directions.
        /// </summary>
        private static void AssertOvenRelay(IJob job, PlcDevice oven, AGV agv, double[] table)
        {
            // a[i] is DB1002.<table[i]>; entries with a fraction, such as 5293.6, are read and
            // written as bools here, the others as bytes.
            var a = table.Select(x => $"DB1002.{x}").ToArray();
            oven.Communicator.Write("YC", true);
            oven.Communicator.Write("YF", true);
            oven.Communicator.Write<short>("D15", 300);
            oven.Communicator.Write<short>("D35", 12);
            // Distinct values on each side let every one be traced to where the job must copy it.
            agv.Communicator.Write<byte>(a[10], 22);
            agv.Communicator.Write<byte>(a[16], 31);
            agv.Communicator.Write(a[22], true);
            agv.Communicator.Write(a[23], true);

            Plant.Run(job, oven);

            Assert.True(agv.Communicator.Read<bool>(a[0]));
            Assert.False(agv.Communicator.Read<bool>(a[1]));
            Assert.Equal((false, true), (agv.Communicator.Read<bool>(a[2]), agv.Communicator.Read<bool>(a[3])));
            Assert.Equal(44, agv.Communicator.Read<byte>(a[5]));
            // The oven's D35 value 12 must arrive at a[14].
            Assert.Equal(12, agv.Communicator.Read<byte>(a[14]));
            // The AGV's 22 and 31 from a[10] and a[16] must arrive at D1941 and D1942, with D1940
            // at 0.
            Assert.Equal(new short[] { 0, 22, 31 }, new[] { "D1940", "D1941", "D1942" }.Select(x => oven.Communicator.Read<short>(x)));
            Assert.True(oven.Communicator.Read<bool>("M691"));
            Assert.True(oven.Communicator.Read<bool>("M692"));
        }

        [Fact]
        public void CommonRoastJob_RelaysOvenFourWithItsAddressesShifted()
        {
            var oven = new CommonRoast("FJHX04", "负极烤箱4", Plant.Plc("FJHX04"), new List<DeviceProDTO>());
            AssertOvenRelay(new CommonRoastJob(), oven, Plant.NegativeAgv,
                new[] { 5293.6, 5293.7, 5493.6, 5493.7, 5294, 5295, 5296, 5297, 5298, 5394, 5395, 5396, 5397, 5494, 5495, 5496, 5594, 5595, 5596, 5597, 5598, 5599, 5392.2, 5592.2 });
        }

        [Fact]
        public void CommonRoastZJob_RelaysOvenOneOnTheSecondTableAndOvenFiveOnTheFirst()
        {
            var oven = new CommonRoastZ("ZJHX01", "正极烤箱1", Plant.Plc("ZJHX01"), new List<DeviceProDTO>());
            AssertOvenRelay(new CommonRoastZJob(), oven, Plant.PositiveAgv,
                new[] { 8093.6, 8093.7, 3493.6, 3493.7, 8094, 8095, 8096, 8097, 8098, 8194, 8195, 8196, 8197, 3494, 3495, 3496, 3594, 3595, 3596, 3597, 3598, 3599, 8192.2, 3592.2 });
            var oven5 = new CommonRoastZ("ZJHX05", "正极烤箱5", Plant.Plc("ZJHX05"), new List<DeviceProDTO>());
            AssertOvenRelay(new CommonRoastZJob(), oven5, Plant.PositiveAgv,
                new[] { 2493.6, 2493.7, 1093.6, 1093.7, 2494, 2495, 2496, 2497, 2498, 2594, 2595, 2596, 2597, 1094, 1095, 1096, 1194, 1195, 1196, 1197, 1198, 1199, 2592.2, 1192.2 });
        }

        [Fact]
        public void ElevatorJob_RelaysThePositivePairAndANegativeGroup()
        {
            var elevator = new CommonRoast("TSJ01", "提升机", Plant.Plc("TSJ01"), new List<DeviceProDTO>());
            // Three bytes at the elevator's DB1002.1600 must reach DB1002.4000 of the positive
            // AGV. Two from that AGV's DB1002.4100 must reach the elevator's DB1002.1700, and one
            // from the negative AGV's DB1002.300 must reach DB1002.100.
            elevator.Communicator.Write("DB1002.1600", new byte[] { 1, 2, 3 });
            Plant.PositiveAgv.Communicator.Write("DB1002.4100", new byte[] { 4, 5 });
            Plant.NegativeAgv.Communicator.Write("DB1002.300", new byte[] { 6 });

            Plant.Run(new ElevatorJob(), elevator);

            // Each read takes one byte more than was written and expects it to be 0.
            Assert.Equal(new byte[] { 1, 2, 3, 0 }, Plant.PositiveAgv.Communicator.Read("DB1002.4000", 4));
            Assert.Equal(new byte[] { 4, 5, 0 }, elevator.Communicator.Read("DB1002.1700", 3));
            Assert.Equal(new byte[] { 6, 0 }, elevator.Communicator.Read("DB1002.100", 2));
        }

        [Fact]
        public void SerialPortJob_SendsSetOnceUntilSetOkThenGetUntilGetError()
        {
            var id = Guid.NewGuid().ToString("N");
            // socat links two pseudo-terminals: the device's communicator opens ttyWCS and the
            // test, acting as the device, opens ttyDEV; the Guid gives each run its own paths.
            using var socat = Process.Start("socat", $"pty,raw,echo=0,link=/tmp/ttyWCS-{id} pty,raw,echo=0,link=/tmp/ttyDEV-{id}");
            try
            {
                // Waits up to 5 s for socat to create the link before it is opened.
                SpinWait.SpinUntil(() => File.Exists($"/tmp/ttyDEV-{id}"), 5000);
                var item = new DeviceProDTO { DeviceChildCode = "01", DeviceProParamName = "None" };
                var details = new[] { ("CommandType", "Set", "SET"), ("CommandType", "Get", "GET"), ("CommandResult", "SetOK", "OK"), ("CommandResult", "GetOK", "VAL"), ("CommandResult", "GetError", "ERR") }
                    .Select(x => new DeviceProtocolDetailDTO { DeviceProParamName = x.Item1, ProtocolDetailType = x.Item2, ProtocalDetailValue = x.Item3 }).ToList();
                var device = new SerialPortDevice("SP01", "串口设备", new SerialPortCommunicator($"/tmp/ttyWCS-{id}"), new List<DeviceProDTO> { item }, details);
                using var port = new FileStream($"/tmp/ttyDEV-{id}", FileMode.Open, FileAccess.ReadWrite);
                string Receive(int length)
                {
                    var buffer = new byte[length];
                    var read = 0;
                    while (read < length) read += port.Read(buffer, read, length - read);
                    return Encoding.ASCII.GetString(buffer);
                }

                void Answer(string reply)
                {
                    port.Write(Encoding.ASCII.GetBytes(reply));
                    port.Flush();
                    // Waits until the communicator has buffered the reply, so the next job run
                    // sees it.
                    Assert.True(SpinWait.SpinUntil(() => device.Communicator.Buffers.Count > 0, 5000));
                }

                Plant.Run(new SerialPortJob(), device);
                // A frame is child code, command text and a carriage return, so Set on child 01 is
                // 01SET\r, six bytes.
                Assert.Equal("01SET\r", Receive(6));
                Assert.Equal("Set", item.DeviceProParamName);

                Answer("01OK\r");
                // After OK the run still sends 01SET\r but switches the parameter to Get, and the
                // following run sends 01GET\r.
                Plant.Run(new SerialPortJob(), device);
                Assert.Equal("01SET\r", Receive(6));
                Assert.Equal("Get", item.DeviceProParamName);

                Plant.Run(new SerialPortJob(), device);
                Assert.Equal("01GET\r", Receive(6));

                Answer("01ERR\r");
                // After ERR the run sends 01GET\r once more and the parameter goes back to Set.
                Plant.Run(new SerialPortJob(), device);
                Assert.Equal("01GET\r", Receive(6));
                Assert.Equal("Set", item.DeviceProParamName);
            }
            finally
            {
                socat.Kill();
            }
        }

        public static CommonStackerCrane Crane(string code)
        {
            var points = Enum.GetNames<StackerCraneDBName>()
                .Select((name, i) => (name, $"DB2.{i * 30}", name == "Barcode" ? "string" : name.EndsWith("TaskNum") ? "int" : "short"))
                .Concat(new[] { ("StackerCraneAutoStatus", "DB3.0", "short"), ("StackerCraneStatus", "DB3.2", "short"), ("StackerCraneWorkStatus", "DB3.4", "short") });
            return new CommonStackerCrane(code, code, Plant.Plc(code), Plant.Points(points.ToArray()));
        }

        [Fact]
        public void TestJob_LeavesCurrentTaskNum121()
        {
            var crane = Crane("SC02");
            Plant.Run(new TestJob(), crane);
            Assert.Equal(121, crane.GetValue<StackerCraneDBName, int>(StackerCraneDBName.CurrentTaskNum));
        }

        [Fact]
        public void Crane_ValueIsWrittenInThePointsType()
        {
            var crane = Crane("SC03");
            // WorkType is the second enum name, so its point is DB2.30; the int 5 is stored as the
            // point's short, two bytes with the high byte first.
            Assert.True(crane.SetValue(StackerCraneDBName.WorkType, 5));
            Assert.Equal((short)5, crane.GetValue<StackerCraneDBName, short>(StackerCraneDBName.WorkType));
            Assert.Equal(new byte[] { 0, 5 }, crane.Communicator.Read("DB2.30", 2));
        }

        /// <summary>
        /// A PLC whose memory keeps nothing that is written.
        /// </summary>
        private class DeafPlc : BaseCommunicator
        {
            public override byte[] Read(string address, int length) => new byte[length];

            public override bool Write(string address, byte[] data) => true;
        }

        [Fact]
        public void Write_WhoseReadBackDiffers_ReturnsFalse()
        {
            var plc = new DeafPlc();
            // The base Write reads the value back: 7 returns as 0 and fails, 0 returns as 0 and
            // passes, and with IsReadAfterWrite off the write succeeds without a read.
            Assert.False(plc.Write<short>("D1", 7));
            Assert.True(plc.Write<short>("D1", 0));
            plc.IsReadAfterWrite = false;
            Assert.True(plc.Write<short>("D1", 7));
        }
    }
}
