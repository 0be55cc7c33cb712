using System.Linq.Expressions;
using DORDEBEXWCS_Core.DB;
using Microsoft.EntityFrameworkCore;

namespace DORDEBEXWCS_Core.BaseRepository
{
    public interface IRepository<T> where T : class
    {
        T QueryFirst(Expression<Func<T, bool>> where);
        List<T> QueryData(Expression<Func<T, bool>> where);
        int AddData(T entity);
        bool UpdateData(T entity);
        bool DeleteData(T entity);
        bool DeleteData(List<T> entities);
    }

    /// <summary>
    /// Repository over the scoped WCSDbContext. It tracks nothing between calls: queries return
    /// untracked rows and every change is saved and let go at once, so updating or deleting a row
    /// that is gone returns false and leaves nothing pending in the context.
    /// </summary>
    public class RepositoryBase<T> : IRepository<T> where T : class
    {
        protected readonly WCSDbContext Context;

        public RepositoryBase(WCSDbContext context)
        {
            Context = context;
        }

        public T QueryFirst(Expression<Func<T, bool>> where) => Context.Set<T>().AsNoTracking().FirstOrDefault(where);

        public List<T> QueryData(Expression<Func<T, bool>> where) => Context.Set<T>().AsNoTracking().Where(where).ToList();

        public int AddData(T entity)
        {
            Context.Set<T>().Add(entity);
            try
            {
                return Context.SaveChanges();
            }
            finally
            {
                Context.ChangeTracker.Clear();
            }
        }

        public bool UpdateData(T entity)
        {
            Context.Set<T>().Update(entity);
            return Save();
        }

        public bool DeleteData(T entity)
        {
            Context.Set<T>().Remove(entity);
            return Save();
        }

        public bool DeleteData(List<T> entities)
        {
            Context.Set<T>().RemoveRange(entities);
            return Save();
        }

        private bool Save()
        {
            try
            {
                return Context.SaveChanges() > 0;
            }
            catch (DbUpdateConcurrencyException)
            {
                return false;
            }
            finally
            {
                Context.ChangeTracker.Clear();
            }
        }
    }
}
