/*
 * Gives Dt_Stationinfo rows the data access of RepositoryBase over the WCSDbContext it is given,
 * and adds nothing of its own.
 */
using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_Core.DB;
using DORDEBEXWCS_ISystemRepository;
using DORDEBEXWCS_Model.Models;

namespace DORDEBEXWCS_SystemRepository
{
    public class Dt_StationinfoRepository : RepositoryBase<Dt_Stationinfo>, IDt_StationinfoRepository
    {
        public Dt_StationinfoRepository(WCSDbContext context) : base(context)
        {
        }
    }
}
