/*
 * Keys stacker crane data points; the jobs read and write WorkType, StartLayer and CurrentTaskNum
 * through it.
 */
namespace GalviTix.StackerCraneJob
{
    public enum StackerCraneDBName
    {


        TaskNum,
        WorkType,
        TrayType,
        StartRow,
        StartColumn,
        StartLayer,
        EndRow,
        EndColumn,
        EndLayer,
        Barcode,
        CurrentTaskNum,
    }
}
