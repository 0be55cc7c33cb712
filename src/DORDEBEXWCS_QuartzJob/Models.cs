using DORDEBEXWCS_QuartzJob.DeviceBase;

namespace DORDEBEXWCS_QuartzJob.Models
{
    /// <summary>
    /// 路由: one hop from StartPosi towards NextPosi; ChildPosi is the station on that hop and
    /// SrmRow/SrmColumn/SrmLayer its crane coordinates.
    /// </summary>
    public class Dt_Router
    {
        public int Id { get; set; }
        public string StartPosi { get; set; }
        public string NextPosi { get; set; }
        public string ChildPosi { get; set; }
        public string ChildPosiDeviceCode { get; set; }
        public int SrmRow { get; set; }
        public int SrmColumn { get; set; }
        public int SrmLayer { get; set; }
    }
}

namespace DORDEBEXWCS_QuartzJob.DTO
{
    /// <summary>
    /// 设备点位
    /// </summary>
    public class DeviceProDTO
    {
        public string DeviceChildCode { get; set; }
        public string DeviceProParamName { get; set; }
        public string DeviceProAddress { get; set; }
        /// <summary>
        /// bool, byte, short, ushort, int or string
        /// </summary>
        public string DeviceDataType { get; set; }
    }

    /// <summary>
    /// 设备协议明细
    /// </summary>
    public class DeviceProtocolDetailDTO
    {
        public string DeviceProParamName { get; set; }
        public string ProtocolDetailType { get; set; }
        public string ProtocalDetailValue { get; set; }
    }
}

namespace DORDEBEXWCS_QuartzJob.DeviceBase
{
    /// <summary>
    /// Base of the commands a device's SendCommand writes property by property.
    /// </summary>
    public class DeviceCommand
    {
    }

    /// <summary>
    /// The max length of a string property in the device's data block.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DataLengthAttribute : Attribute
    {
        public DataLengthAttribute(int length)
        {
            Length = length;
        }

        public int Length { get; }
    }
}
