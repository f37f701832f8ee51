using Microsoft.EntityFrameworkCore;

namespace Landedex.Repositories
{
    /// <summary>
    /// Saves what the repositories of the same database factory have tracked.
    /// </summary>
    public class UnitOfWork : IUnitOfWork
    {
        private readonly IDatabaseFactory databaseFactory;

        public UnitOfWork(IDatabaseFactory databaseFactory)
        {
            this.databaseFactory = databaseFactory;
        }

        public void DetachEntity(object obj)
        {
            databaseFactory.GetContext().Entry(obj).State = EntityState.Detached;
        }

        public int Commit()
        {
            return databaseFactory.GetContext().SaveChanges();
        }
    }
}
