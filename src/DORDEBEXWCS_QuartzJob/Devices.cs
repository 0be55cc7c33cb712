using System.Reflection;
using DORDEBEXWCS_Communicator;
using DORDEBEXWCS_QuartzJob.DeviceBase;
using DORDEBEXWCS_QuartzJob.DTO;

namespace DORDEBEXWCS_QuartzJob
{
    public interface IDevice
    {
        string DeviceCode { get; }
        string DeviceName { get; }
    }

    /// <summary>
    /// The devices the program created.
    /// </summary>
    public static class Storage
    {
        public static List<IDevice> Devices { get; } = new List<IDevice>();
    }

    /// <summary>
    /// A device on a PLC: its points are found by DeviceProParamName (and DeviceChildCode), and
    /// a value is written and read in the point's DeviceDataType.
    /// </summary>
    public abstract class PlcDevice : IDevice
    {
        private static readonly Dictionary<string, Type> _dataTypes = new Dictionary<string, Type>
        {
            ["bool"] = typeof(bool),
            ["byte"] = typeof(byte),
            ["short"] = typeof(short),
            ["ushort"] = typeof(ushort),
            ["int"] = typeof(int),
            ["string"] = typeof(string)
        };

        protected PlcDevice(string deviceCode, string deviceName, BaseCommunicator communicator, List<DeviceProDTO> deviceProDTOs)
        {
            DeviceCode = deviceCode;
            DeviceName = deviceName;
            Communicator = communicator;
            DeviceProDTOs = deviceProDTOs;
        }

        public string DeviceCode { get; }
        public string DeviceName { get; }
        public BaseCommunicator Communicator { get; }
        public List<DeviceProDTO> DeviceProDTOs { get; }

        protected DeviceProDTO GetPoint(string name, string childCode = null)
        {
            return DeviceProDTOs.FirstOrDefault(x => x.DeviceProParamName == name && (childCode == null || x.DeviceChildCode == childCode))
                ?? throw new Exception($"{DeviceCode}: 未找到点位【{name}】{childCode}");
        }

        protected object ReadPoint(DeviceProDTO point) => Communicator.ReadValue(point.DeviceProAddress, _dataTypes[point.DeviceDataType]);

        protected bool WritePoint(DeviceProDTO point, object value, int stringLength = 254)
        {
            return Communicator.WriteValue(point.DeviceProAddress, Convert.ChangeType(value, _dataTypes[point.DeviceDataType]), stringLength);
        }

        /// <summary>
        /// Writes each property of the command to the point that the selector finds for it.
        /// </summary>
        protected bool WriteCommand(DeviceCommand command, Func<PropertyInfo, DeviceProDTO> pointOf)
        {
            var ok = true;
            foreach (var property in command.GetType().GetProperties())
            {
                var length = property.GetCustomAttribute<DataLengthAttribute>()?.Length ?? 254;
                ok &= WritePoint(pointOf(property), property.GetValue(command) ?? "", length);
            }
            return ok;
        }
    }

    public class AGV : PlcDevice
    {
        public AGV(string deviceCode, string deviceName, BaseCommunicator communicator, List<DeviceProDTO> deviceProDTOs)
            : base(deviceCode, deviceName, communicator, deviceProDTOs)
        {
        }
    }

    /// <summary>
    /// 烤箱 (负极), also the elevator.
    /// </summary>
    public class CommonRoast : PlcDevice
    {
        public CommonRoast(string deviceCode, string deviceName, BaseCommunicator communicator, List<DeviceProDTO> deviceProDTOs)
            : base(deviceCode, deviceName, communicator, deviceProDTOs)
        {
        }
    }

    /// <summary>
    /// 烤箱 (正极)
    /// </summary>
    public class CommonRoastZ : PlcDevice
    {
        public CommonRoastZ(string deviceCode, string deviceName, BaseCommunicator communicator, List<DeviceProDTO> deviceProDTOs)
            : base(deviceCode, deviceName, communicator, deviceProDTOs)
        {
        }
    }

    /// <summary>
    /// 输送线: each station is a child device with its own read and write points.
    /// </summary>
    public class CommonConveyorLine : PlcDevice
    {
        public CommonConveyorLine(string deviceCode, string deviceName, BaseCommunicator communicator, List<DeviceProDTO> deviceProDTOs)
            : base(deviceCode, deviceName, communicator, deviceProDTOs)
        {
        }

        /// <summary>
        /// Writes each property to the child's write point named Write…{property}.
        /// </summary>
        public bool SendCommand<T>(T command, string childDeviceCode) where T : DeviceCommand
        {
            return WriteCommand(command, property => DeviceProDTOs.FirstOrDefault(x => x.DeviceChildCode == childDeviceCode
                    && x.DeviceProParamName.StartsWith("Write") && x.DeviceProParamName.EndsWith(property.Name))
                ?? throw new Exception($"{DeviceCode}: 未找到站台【{childDeviceCode}】的写入点位【{property.Name}】"));
        }

        public bool SetValue<TEnum, TValue>(TEnum name, TValue value, string childDeviceCode) where TEnum : Enum
        {
            return WritePoint(GetPoint(name.ToString(), childDeviceCode), value);
        }

        /// <summary>
        /// A station is occupied while its task number is not 0.
        /// </summary>
        public bool IsOccupied(string childDeviceCode)
        {
            return Convert.ToInt32(ReadPoint(GetPoint("ConveyorLineTaskNum", childDeviceCode))) != 0;
        }
    }

    /// <summary>
    /// A device on a serial port with its Set/Get protocol.
    /// </summary>
    public class SerialPortDevice : IDevice
    {
        public SerialPortDevice(string deviceCode, string deviceName, SerialPortCommunicator communicator, List<DeviceProDTO> deviceProDTOs, List<DeviceProtocolDetailDTO> deviceProtocolDetailDTOs)
        {
            DeviceCode = deviceCode;
            DeviceName = deviceName;
            Communicator = communicator;
            DeviceProDTOs = deviceProDTOs;
            DeviceProtocolDetailDTOs = deviceProtocolDetailDTOs;
        }

        public string DeviceCode { get; }
        public string DeviceName { get; }
        public SerialPortCommunicator Communicator { get; }
        public List<DeviceProDTO> DeviceProDTOs { get; }
        public List<DeviceProtocolDetailDTO> DeviceProtocolDetailDTOs { get; }
    }
}
