using Landedex.Contracts;
using Landedex.Entities;
using Npgsql;

namespace Landedex.DataAccess.PostgreSQL.Contracts
{
    /// <summary>
    /// Defines a class that provides basic functionality of datacontract.
    /// </summary>
    /// <typeparam name="T">The type of entity that is going to be allwed.</typeparam>
    /// <typeparam name="D">The type of database context that is going to be used.</typeparam>
    public class Contract<T,D> : DataContract<T,D>
        where T : ILogEntry
        where D : PostgreSQLLandedexDatabaseContext
    {

    }
}
