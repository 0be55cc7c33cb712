/*
 * Route lookup over the Dt_Router repository. QueryNextRoutes returns the rows starting at
 * startPosi whose NextPosi equals endPosi.
 */
using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_QuartzJob.Models;

namespace DORDEBEXWCS_QuartzJob.Service
{
    public interface IRouterService
    {
        List<Dt_Router> QueryNextRoutes(string startPosi, string endPosi);
    }

    public class RouterService : IRouterService
    {
        private readonly IRepository<Dt_Router> _routerRepository;

        public RouterService(IRepository<Dt_Router> routerRepository)
        {
            _routerRepository = routerRepository;
        }

        /// <summary>
        /// The routes from startPosi towards endPosi.
        /// </summary>
        public List<Dt_Router> QueryNextRoutes(string startPosi, string endPosi)
        {
            // Both ends must match exactly, so only direct hops from startPosi to endPosi are
            // returned, and there may be several.
            return _routerRepository.QueryData(x => x.StartPosi == startPosi && x.NextPosi == endPosi);
        }
    }
}
