/*
 * Enums for the AGV exchange. TaskDBName lists point names as text. The other enums fix numeric
 * codes for task signals, interactive feedback, acquire-ID progress and the job type.
 */
namespace DORDEBEXWCS_Common.AGVEnum
{
    /// <summary>
    /// AGV point names, matched against DeviceProParamName.
    /// </summary>
    public enum TaskDBName
    {
        /// <summary>
        /// The member names are the point names, because callers match a point by the name's
        /// ToString text. Renaming a member therefore changes which point is found.
        /// </summary>
        AGV车辆上线,
        AGV车检测信号1,
        AGV车检测信号2,
        AGV申请确认,
        AGV任务,
        AGVTaskSignalWCSFeedback,
        AGVTaskInteractiveWCSFeedback,
        TaskInteractiveFeedbackHandShake,
        TaskFeedbackAcquireID,
        TaskFeedbackSubType
    }

    public enum AGVTaskSignalEnum
    {
        Preparation = 0,
        TaskCompleted = 1
    }

    public enum AGVTaskInteractiveEnum
    {
        Preparation = 0,
        TaskCompleted = 1
    }

    public enum TaskFbInteractiveEnum
    {
        None = 0,
        Completed = 1
    }

    public enum TaskAcquireIdStatusEnum
    {
        None = 0,
        TaskFeedbackAcquireReady = 1,
        TaskFeedbackDownReady = 2,
        DestinationCompleted = 3,
        TaskFeedbackDeleted = 4,
        TaskFeedbackForceComplete = 5
    }

    public enum AGVJobEnum
    {
        搬运车载货搬运 = 1
    }
}
