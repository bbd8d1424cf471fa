using FENVOZO.Entities;
using FENVOZO.Specifications;

namespace FENVOZO.Interfaces;

public interface IRepository<TEntity, TId> where TEntity : class, IEntity<TId>
{
    /// <summary>
    /// Counts what the specification selects, without its order and paging; a null one counts all.
    /// </summary>
    Task<int> Count<T>(ISpecification<T> spec);

    Task<IReadOnlyList<T>> List<T>(ISpecification<T> spec);
}
