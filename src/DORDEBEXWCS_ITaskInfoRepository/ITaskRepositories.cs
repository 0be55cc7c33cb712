/*
 * Repository contracts for tasks, feeding orders and order details. Each one only fixes the entity
 * type of IRepository.
 */
using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_Model.Models;

namespace DORDEBEXWCS_ITaskInfoRepository
{
    public interface ITaskRepository : IRepository<Dt_Task>
    {
    }

    public interface ITaskCZRepository : IRepository<DtCZTask>
    {
    }

    public interface ITaskCZDetailsRepository : IRepository<DtCZTaskDetails>
    {
    }
}
