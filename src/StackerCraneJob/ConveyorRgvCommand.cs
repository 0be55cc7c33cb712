using DORDEBEXWCS_QuartzJob;

namespace GalviTix.StackerCraneJob
{
    /// <summary>
    /// Holds an RGV's ready signal and its current task number, kept together as one command.
    /// </summary>
    public class ConveyorRgvCommand
    {
        /// <summary>
        /// 小车上产线是否有RGV 班别是否到达取货位置
        /// </summary>
        public bool StackerStb { get; set; }

        /// <summary>
        /// 当前任务号
        /// </summary>
        public int CurrentTaskNum { get; set; }
    }
}
