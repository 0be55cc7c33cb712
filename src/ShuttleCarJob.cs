/*
 * A Quartz job that receives task, task-execution-detail, router and mapper services through its
 * constructor and keeps them in readonly fields. Execute returns an already completed task
 * straight away.
 */
using AutoMapper;
using Quartz;
using System.Runtime;
using System.Threading.Tasks;
using DORDEBEXWCS_ITaskInfoService;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.Service;

namespace GalviTix
{
    /// <summary>
    /// Quartz does not start a second run of this job for the same job key while one is running.
    /// </summary>
    [DisallowConcurrentExecution]
    public class ShuttleCarJob : IJob
    {
        private readonly ITaskService _taskService;
        private readonly ITaskExecuteDetailService _taskExecuteDetailService;
        private readonly IRouterService _routerService;
        private readonly IMapper _mapper;

        /// <summary>
        /// 构造函数注入
        /// </summary>
        /// <param name="taskService"></param>
        /// <param name="taskExecuteDetailService"></param>
        /// <param name="routerService"></param>
        /// <param name="mapper"></param>
        public ShuttleCarJob(ITaskService taskService,
            ITaskExecuteDetailService taskExecuteDetailService,
            IRouterService routerService,
            IMapper mapper)
        {
            _taskService = taskService;
            _taskExecuteDetailService = taskExecuteDetailService;
            _routerService = routerService;
            _mapper = mapper;
        }

        public Task Execute(IJobExecutionContext context)
        {
            // Finishes at once with a completed task.
            return Task.CompletedTask;
        }
    }
}
