// Stand-in for nopCommerce, the host program (not on NuGet): entity repositories, kept in memory.
using Nop.Core;

namespace Nop.Data;

public interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>
    /// A query over the stored entities (a snapshot taken when the property is read).
    /// </summary>
    IQueryable<TEntity> Table { get; }

    Task<TEntity> GetByIdAsync(int? id);

    Task InsertAsync(TEntity entity, bool publishEvent = true);

    Task UpdateAsync(TEntity entity, bool publishEvent = true);

    Task DeleteAsync(TEntity entity, bool publishEvent = true);
}

/// <summary>
/// Keeps the entities of one type in a list for the lifetime of the application (register it as a
/// singleton) and hands out ids. Entities are stored by reference. No entity events exist in this
/// stand-in, so <c>publishEvent</c> has no effect.
/// </summary>
public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly List<TEntity> _rows = new();
    private readonly object _lock = new();
    private int _lastId;

    public IQueryable<TEntity> Table
    {
        get
        {
            lock (_lock)
                return _rows.ToList().AsQueryable();
        }
    }

    public Task<TEntity> GetByIdAsync(int? id)
    {
        lock (_lock)
            return Task.FromResult(id is > 0 ? _rows.FirstOrDefault(row => row.Id == id.Value) : null);
    }

    /// <summary>
    /// Stores the entity; an entity with Id 0 gets the next id, one with an id already stored is rejected.
    /// </summary>
    public Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);

        lock (_lock)
        {
            if (entity.Id == 0)
                entity.Id = ++_lastId;
            else if (_rows.Any(row => row.Id == entity.Id))
                throw new InvalidOperationException($"A {typeof(TEntity).Name} with id {entity.Id} is already stored.");
            else
                _lastId = Math.Max(_lastId, entity.Id);

            _rows.Add(entity);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces the stored entity that has the same id; an unknown id changes nothing.
    /// </summary>
    public Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);

        lock (_lock)
        {
            var index = _rows.FindIndex(row => row.Id == entity.Id);
            if (index >= 0)
                _rows[index] = entity;
        }

        return Task.CompletedTask;
    }

    public Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);

        lock (_lock)
            _rows.RemoveAll(row => row.Id == entity.Id);

        return Task.CompletedTask;
    }
}
