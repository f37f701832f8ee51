/*
 * Supplies a LandedexDatabaseContext through GetContext; implementations must also be disposable.
 */
using System;
using Landedex.DataAccess;

namespace Landedex.Repositories
{
    public interface IDatabaseFactory : IDisposable
    {
        LandedexDatabaseContext GetContext();
    }
}
