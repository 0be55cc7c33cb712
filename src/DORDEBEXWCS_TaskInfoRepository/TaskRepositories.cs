/*
 * Binds Dt_Task, DtCZTask and DtCZTaskDetails to their repository interfaces. Each class adds
 * nothing to RepositoryBase and takes the WCSDbContext from dependency injection, where the host
 * setup registers them as scoped.
 */
using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_Core.DB;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_Model.Models;

namespace DORDEBEXWCS_TaskInfoRepository
{
    public class TaskRepository : RepositoryBase<Dt_Task>, ITaskRepository
    {
        public TaskRepository(WCSDbContext context) : base(context)
        {
        }
    }

    public class TaskCZRepository : RepositoryBase<DtCZTask>, ITaskCZRepository
    {
        public TaskCZRepository(WCSDbContext context) : base(context)
        {
        }
    }

    public class TaskCZDetailsRepository : RepositoryBase<DtCZTaskDetails>, ITaskCZDetailsRepository
    {
        public TaskCZDetailsRepository(WCSDbContext context) : base(context)
        {
        }
    }
}
