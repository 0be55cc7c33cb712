/*
 * Repository contract for station rows, adding nothing to the generic IRepository.
 */
using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_Model.Models;

namespace DORDEBEXWCS_ISystemRepository
{
    public interface IDt_StationinfoRepository : IRepository<Dt_Stationinfo>
    {
    }
}
