/*
 * Generic CRUD over a reference-type entity, with lookup by an int or string id. Predicates are
 * expression trees, which LINQ query providers can translate.
 */
using System.Linq;
using System.Linq.Expressions;

namespace Landedex.Repositories
{
    public interface IRepositoryBase<T> where T : class
    {
        void Attach(T entity);
        void Add(T entity);
        void Update(T entity);
        void Delete(T entity);
        void Delete(Expression<System.Func<T, bool>> where);
        void Reload(T entity);
        T GetById(int Id);
        T GetById(string Id);
        T Get(Expression<System.Func<T, bool>> where);
        IQueryable<T> GetAll();
        IQueryable<T> GetMany(Expression<System.Func<T, bool>> where);
    }
}
