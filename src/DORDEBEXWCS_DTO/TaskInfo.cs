/*
 * Data carriers: a task record with text fields taskid, taskType, floor and nine generic params,
 * and a set of four barcodes.
 */
namespace DORDEBEXWCS_DTO.TaskInfo
{
    /// <summary>
    /// 下发给AGV调度系统(RCS)的任务
    /// </summary>
    public class TaskGenerationDto
    {
        public string taskid { get; set; }
        public string taskType { get; set; }
        public string floor { get; set; }
        public string param1 { get; set; }
        public string param2 { get; set; }
        public string param3 { get; set; }
        public string param4 { get; set; }
        public string param5 { get; set; }
        public string param6 { get; set; }
        public string param7 { get; set; }
        public string param8 { get; set; }
        public string param9 { get; set; }
    }

    /// <summary>
    /// Holds up to four barcodes as separate properties, and any left unset stay null.
    /// </summary>
    public class CZTaskBarCodeDto
    {
        public string BarCode1 { get; set; }
        public string BarCode2 { get; set; }
        public string BarCode3 { get; set; }
        public string BarCode4 { get; set; }
    }
}
