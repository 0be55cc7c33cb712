using DORDEBEXWCS_QuartzJob.DeviceBase;

namespace GalviTix.ConveyorLineJob
{
    /// <summary>
    /// Command written to a conveyor line; Barcode is limited to 25 by DataLength.
    /// </summary>
    public class ConveyorLineTaskCommand : DeviceCommand
    {
        /// <summary>
        /// 工作状态，允许入库的时候可以给1
        /// </summary>
        public ushort InteractiveSignal { get; set; }
        /// <summary>
        /// 条码
        /// </summary>
        [DataLength(25)]
        public string Barcode { get; set; }
        /// <summary>
        /// 目标地址
        /// </summary>
        public int TargetAddress { get; set; }
        /// <summary>
        /// 任务号
        /// </summary>
        public int TaskNum { get; set; }
    }
}
