/*
 * Quartz job that, on each trigger, runs the AGV dispatch and buffer-rack pass and then the AGV
 * feedback pass, one after the other on the job thread, using the repositories supplied through
 * the constructor.
 */
using Quartz;
using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_DTO.TaskInfo;
using DORDEBEXWCS_ISystemRepository;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.DTO;
using GalviTix;

namespace GalviTix
{
   
    /// <summary>
    /// Quartz does not start a second run of this job detail while one is still executing, so runs
    /// never overlap on the static state and task rows the passes use.
    /// </summary>
    [DisallowConcurrentExecution]
    public class CommonAGVJob : JobBase, IJob, IDisposable
    {
        
        private readonly ITaskRepository _taskRepository;
        private readonly ITaskCZRepository _taskCZRepository;
        private readonly ITaskCZDetailsRepository _detailsRepository;


        private readonly IDt_StationinfoRepository _stationinfoRepository;
        public CommonAGVJob(ITaskRepository taskRepository, IDt_StationinfoRepository stationinfoRepository, ITaskCZRepository taskCZRepository, ITaskCZDetailsRepository detailsRepository)
        {
            _taskRepository = taskRepository;
            _taskCZRepository = taskCZRepository;
            _detailsRepository = detailsRepository;
            _stationinfoRepository = stationinfoRepository;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Both passes are synchronous, so a completed task is returned only after they finish; a
        /// "JobParams" value that is not an AGV makes the cast throw before either pass runs.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            // The AGV job parameter is handed to the feedback pass after the dispatch and
            // buffer-rack pass.
            var agv = (AGV)context.JobDetail.JobDataMap.Get("JobParams");
            SendTaskAGV.SendAGVTask1(_taskRepository, _stationinfoRepository);
            UpdateTaskAGV.UpdateTask(agv, _taskRepository, _taskCZRepository, _detailsRepository);
            
            return Task.CompletedTask;
        }
    }


}
