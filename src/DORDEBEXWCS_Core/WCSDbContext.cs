using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob.Models;
using Microsoft.EntityFrameworkCore;

namespace DORDEBEXWCS_Core.DB
{
    /// <summary>
    /// The WCS tables in SQLite; table names are the class names.
    /// </summary>
    public class WCSDbContext : DbContext
    {
        public WCSDbContext(DbContextOptions<WCSDbContext> options) : base(options)
        {
        }

        public DbSet<Dt_Task> Dt_Task { get; set; }
        public DbSet<DtCZTask> DtCZTask { get; set; }
        public DbSet<DtCZTaskDetails> DtCZTaskDetails { get; set; }
        public DbSet<Dt_Stationinfo> Dt_Stationinfo { get; set; }
        public DbSet<Dt_Router> Dt_Router { get; set; }
    }
}
