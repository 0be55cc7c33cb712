using DORDEBEXWCS_QuartzJob.DeviceBase;

namespace GalviTix.StackerCraneJob
{
    /// <summary>
    /// Property order and types are assumed to match the crane's data block; Barcode is limited to
    /// 25 by DataLength.
    /// </summary>
    public class StackerCraneTaskCommand : DeviceCommand
    {
        /// <summary>
        /// 堆垛机序列号
        /// </summary>
        public int TaskNum { get; set; }
        /// <summary>
        /// 工作状态，允许入库的时候可以给1
        /// </summary>
        public short WorkType { get; set; }
        /// <summary>
        /// 托盘类型，0
        /// </summary>
        public short TrayType { get; set; }
        /// <summary>
        /// 起始排
        /// </summary>
        public short StartRow { get; set; }
        /// <summary>
        /// 起始列
        /// </summary>
        public short StartColumn { get; set; }
        /// <summary>
        /// 起始层
        /// </summary>
        public short StartLayer { get; set; }
        /// <summary>
        /// 目的排
        /// </summary>
        public short EndRow { get; set; }
        /// <summary>
        /// 目的列
        /// </summary>
        public short EndColumn { get; set; }
        /// <summary>
        /// 目的层
        /// </summary>
        public short EndLayer { get; set; }
        /// <summary>
        /// 条码
        /// </summary>
        [DataLength(25)]
        public string Barcode { get; set; }
    }
}
