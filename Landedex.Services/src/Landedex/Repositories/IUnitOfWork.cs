/*
 * Commits pending changes, returning an int, and can detach a tracked entity.
 */
namespace Landedex.Repositories
{
    public interface IUnitOfWork
    {
        void DetachEntity(object obj);
        int Commit();
    }
}
