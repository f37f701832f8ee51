using Landedex.DataAccess;

namespace Landedex.Contracts
{
    /// <summary>
    /// An entry of a log that a data contract stores.
    /// </summary>
    public interface ILogEntry
    {
    }

    /// <summary>
    /// Base of the data contracts: entries of type T kept in the database context D.
    /// </summary>
    public abstract class DataContract<T, D>
        where T : ILogEntry
        where D : LandedexDatabaseContext
    {
    }
}
