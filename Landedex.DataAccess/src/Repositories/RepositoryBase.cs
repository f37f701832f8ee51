using System;
using System.Linq;
using System.Linq.Expressions;
using Landedex.DataAccess;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Repositories
{
    /// <summary>
    /// The generic repository over the context of the unit of work; changes are only tracked here
    /// and are written by IUnitOfWork.Commit.
    /// </summary>
    public abstract class RepositoryBase<T> : IRepositoryBase<T> where T : class
    {
        private readonly IDatabaseFactory databaseFactory;

        protected RepositoryBase(IDatabaseFactory databaseFactory)
        {
            this.databaseFactory = databaseFactory;
        }

        protected LandedexDatabaseContext DataContext => databaseFactory.GetContext();

        private DbSet<T> Set => DataContext.Set<T>();

        public virtual void Attach(T entity)
        {
            Set.Attach(entity);
        }

        public virtual void Add(T entity)
        {
            Set.Add(entity);
        }

        public virtual void Update(T entity)
        {
            Set.Attach(entity);
            DataContext.Entry(entity).State = EntityState.Modified;
        }

        public virtual void Delete(T entity)
        {
            Set.Remove(entity);
        }

        public virtual void Delete(Expression<Func<T, bool>> where)
        {
            Set.RemoveRange(Set.Where(where).ToList());
        }

        public virtual void Reload(T entity)
        {
            DataContext.Entry(entity).Reload();
        }

        public virtual T GetById(int Id)
        {
            return Set.Find(Id);
        }

        public virtual T GetById(string Id)
        {
            return Set.Find(Id);
        }

        public virtual T Get(Expression<Func<T, bool>> where)
        {
            return Set.Where(where).FirstOrDefault();
        }

        public virtual IQueryable<T> GetAll()
        {
            return Set;
        }

        public virtual IQueryable<T> GetMany(Expression<Func<T, bool>> where)
        {
            return Set.Where(where);
        }
    }
}
