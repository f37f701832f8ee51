using System;
using Landedex.DataAccess;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Repositories
{
    /// <summary>
    /// One context for every repository built from the factory, made on first use with lazy-loading
    /// proxies (the services read navigation properties) and disposed with the factory.
    /// </summary>
    public abstract class DatabaseFactoryBase : IDatabaseFactory
    {
        private readonly Lazy<LandedexDatabaseContext> context;

        protected DatabaseFactoryBase(Func<DbContextOptionsBuilder<LandedexDatabaseContext>, LandedexDatabaseContext> createContext)
        {
            context = new Lazy<LandedexDatabaseContext>(() => createContext(new DbContextOptionsBuilder<LandedexDatabaseContext>().UseLazyLoadingProxies()));
        }

        public LandedexDatabaseContext GetContext()
        {
            return context.Value;
        }

        public void Dispose()
        {
            if (context.IsValueCreated)
            {
                context.Value.Dispose();
            }
        }
    }
}
