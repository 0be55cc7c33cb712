/*
 * Entity classes for the database tables: Dt_Task with its addresses, states and times, feeding
 * orders with their details, and station rows. Only Dt_Task marks its key with [Key]. The other
 * classes rely on the EF Core convention that a property named Id is the key.
 */
using System.ComponentModel.DataAnnotations;

namespace DORDEBEXWCS_Model.Models
{
    /// <summary>
    /// 任务
    /// </summary>
    public class Dt_Task
    {
        /// <summary>
        /// TaskId is the key. TaskNum is a separate column, so finding a task by its number takes a
        /// query, not a key lookup.
        /// </summary>
        [Key]
        public int TaskId { get; set; }
        public int TaskNum { get; set; }
        public int TaskType { get; set; }
        public int TaskState { get; set; }
        public int Grade { get; set; }
        public int WMSId { get; set; }
        public int Floor { get; set; }
        public string PalletCode { get; set; }
        public string Barcode { get; set; }
        public string Roadway { get; set; }
        public string SourceAddress { get; set; }
        public string TargetAddress { get; set; }
        public string CurrentAddress { get; set; }
        public string NextAddress { get; set; }
        public string ExceptionMessage { get; set; }
        public string Remark { get; set; }
        public string Creater { get; set; }
        public DateTime CreateDate { get; set; }
        /// <summary>
        /// Dispatchertime is nullable while CreateDate is not, so a row has no dispatch time until
        /// one is set.
        /// </summary>
        public DateTime? Dispatchertime { get; set; }
    }

    /// <summary>
    /// 上料订单
    /// </summary>
    public class DtCZTask
    {
        public int Id { get; set; }
        public string TaskTaskID { get; set; }
        public string TaskOrderNo { get; set; }
        public string TaskProductCode { get; set; }
        /// <summary>
        /// 正极 / 负极
        /// </summary>
        public string TaskType { get; set; }
        /// <summary>
        /// TaskStatus is text here, unlike the int TaskState of Dt_Task.
        /// </summary>
        public string TaskStatus { get; set; }
        public string TaskEndAddress { get; set; }
        public int TaskNumber { get; set; }
        public int TaskZJFinishNumber { get; set; }
        public int TaskFJFinishNumber { get; set; }
    }

    /// <summary>
    /// 上料订单明细
    /// </summary>
    public class DtCZTaskDetails
    {
        public int Id { get; set; }
        /// <summary>
        /// Shares the TaskTaskID column with DtCZTask, and no navigation property joins the two
        /// classes.
        /// </summary>
        public string TaskTaskID { get; set; }
        public string TaskEndAddress { get; set; }
        public string MaterialType { get; set; }
        public string MaterialBarCode { get; set; }
    }

    /// <summary>
    /// 站台/缓存架
    /// </summary>
    public class Dt_Stationinfo
    {
        public int Id { get; set; }
        public string StationCode { get; set; }
        public string Area { get; set; }
        public string Remark { get; set; }
        public int Location_state { get; set; }
        public bool Enable { get; set; }
        /// <summary>
        /// LastUpdateTime is nullable, so a station never updated holds null.
        /// </summary>
        public DateTime? LastUpdateTime { get; set; }
    }
}
