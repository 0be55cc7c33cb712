/*
 * Stacker crane device on a PLC. Its status enums name points, and each status property reads its
 * point and casts the number to the enum. Commands and values go through PlcDevice's point lookup
 * and typed writes. Each call of CheckStackerCraneTaskCompleted that sees WorkCompleted raises the
 * completion event with the task number read from the crane.
 */
using DORDEBEXWCS_Communicator;
using DORDEBEXWCS_QuartzJob.DeviceBase;
using DORDEBEXWCS_QuartzJob.DTO;
using DORDEBEXWCS_QuartzJob.StackerCrane.Enum;

namespace DORDEBEXWCS_QuartzJob.StackerCrane.Enum
{
    public enum StackerCraneAutoStatus
    {
        Success = 1
    }

    public enum StackerCraneStatus
    {
        OK = 0
    }

    public enum StackerCraneWorkStatus
    {
        Idle = 0,
        WorkCompleted = 2
    }
}

namespace DORDEBEXWCS_QuartzJob.StackerCrane
{
    public class StackerCraneTaskCompletedEventArgs : EventArgs
    {
        public StackerCraneTaskCompletedEventArgs(int taskNum)
        {
            TaskNum = taskNum;
        }

        public int TaskNum { get; }
    }

    /// <summary>
    /// 堆垛机
    /// </summary>
    public class CommonStackerCrane : PlcDevice
    {
        public CommonStackerCrane(string deviceCode, string deviceName, BaseCommunicator communicator, List<DeviceProDTO> deviceProDTOs)
            : base(deviceCode, deviceName, communicator, deviceProDTOs)
        {
        }

        public event EventHandler<StackerCraneTaskCompletedEventArgs> StackerCraneTaskCompletedEventHandler;

        /// <summary>
        /// True while at least one handler is attached, because an event's delegate is null only
        /// when nothing subscribes.
        /// </summary>
        public bool IsEventSubscribed => StackerCraneTaskCompletedEventHandler != null;

        /// <summary>
        /// The type of the last task sent.
        /// </summary>
        public int? LastTaskType { get; set; }

        /// <summary>
        /// nameof gives the enum's type name, so the point must be named StackerCraneAutoStatus. A
        /// number not defined in the enum still casts; it just matches no member.
        /// </summary>
        public StackerCraneAutoStatus StackerCraneAutoStatusValue => (StackerCraneAutoStatus)ReadStatus(nameof(StackerCraneAutoStatus));

        public StackerCraneStatus StackerCraneStatusValue => (StackerCraneStatus)ReadStatus(nameof(StackerCraneStatus));

        public StackerCraneWorkStatus StackerCraneWorkStatusValue => (StackerCraneWorkStatus)ReadStatus(nameof(StackerCraneWorkStatus));

        /// <summary>
        /// Writes each property to the point of the same name.
        /// </summary>
        public bool SendCommand<T>(T command) where T : DeviceCommand
        {
            return WriteCommand(command, property => GetPoint(property.Name));
        }

        public TValue GetValue<TEnum, TValue>(TEnum name) where TEnum : System.Enum
        {
            // The point is read in its own DeviceDataType, then Convert.ChangeType turns the value
            // into TValue. A string point read as int throws if the text is not a number.
            return (TValue)Convert.ChangeType(ReadPoint(GetPoint(name.ToString())), typeof(TValue));
        }

        public bool SetValue<TEnum, TValue>(TEnum name, TValue value) where TEnum : System.Enum
        {
            return WritePoint(GetPoint(name.ToString()), value);
        }

        /// <summary>
        /// While the crane reports WorkCompleted, raises the completion with its CurrentTaskNum.
        /// </summary>
        public void CheckStackerCraneTaskCompleted()
        {
            // The status is read on every call, so a crane that stays WorkCompleted raises the
            // event again on each poll.
            if (StackerCraneWorkStatusValue == StackerCraneWorkStatus.WorkCompleted)
            {
                var taskNum = ReadStatus("CurrentTaskNum");
                StackerCraneTaskCompletedEventHandler?.Invoke(this, new StackerCraneTaskCompletedEventArgs(taskNum));
            }
        }

        private int ReadStatus(string name) => Convert.ToInt32(ReadPoint(GetPoint(name)));
    }
}
