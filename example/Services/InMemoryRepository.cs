/*
 * Keeps entities in a private list. Count and List run the caller's specification over it as an
 * IQueryable, Find looks an item up by id, and Save replaces an item or adds it.
 */
using FENVOZO.Entities;
using FENVOZO.Interfaces;
using FENVOZO.Specifications;

namespace FENVOZO.Example.Services;

/// <summary>
/// The example's data layer: entities in a list, queried through the specifications.
/// </summary>
public class InMemoryRepository<TEntity, TId>(IEnumerable<TEntity> items) : IRepository<TEntity, TId>
    where TEntity : class, IEntity<TId>
{
    /// <summary>
    /// Copies the given items, so later changes to the source sequence do not reach the repository.
    /// </summary>
    private readonly List<TEntity> _items = [.. items];

    public Task<int> Count<T>(ISpecification<T> spec)
    {
        // Cast<T> only works when T is the entity type or one of its bases. A null spec counts
        // every item, and the false argument is passed only when counting.
        var query = _items.Cast<T>().AsQueryable();
        return Task.FromResult((spec?.Apply(query, false) ?? query).Count());
    }

    public Task<IReadOnlyList<T>> List<T>(ISpecification<T> spec)
    {
        var query = _items.Cast<T>().AsQueryable();
        return Task.FromResult<IReadOnlyList<T>>((spec?.Apply(query) ?? query).ToList());
    }

    /// <summary>
    /// Linear search; gives null when no item has the id.
    /// </summary>
    public TEntity? Find(TId id) => _items.FirstOrDefault(x => EqualityComparer<TId>.Default.Equals(x.Id, id));

    public void Save(TEntity entity)
    {
        // Removes every item with the same id before appending. The saved item therefore moves to
        // the end of the list, and duplicate ids collapse to one.
        _items.RemoveAll(x => EqualityComparer<TId>.Default.Equals(x.Id, entity.Id));
        _items.Add(entity);
    }
}
