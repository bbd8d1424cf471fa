/*
 * The entity marker interface and its keyed form; the repository finds and replaces items by Id.
 */
namespace FENVOZO.Entities;

public interface IEntity;

public interface IEntity<TId> : IEntity
{
    TId Id { get; }
}
