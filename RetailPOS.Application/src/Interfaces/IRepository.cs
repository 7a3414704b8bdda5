/*
 * Declares generic async access to BaseEntity types: lookup by int id, a full list, search by an
 * expression predicate, and add. Update and Remove are synchronous and return nothing, while a
 * separate SaveChangesAsync returns an int.
 */
using System.Linq.Expressions;
using RetailPOS.Domain.Common;

namespace RetailPOS.Application.Interfaces;

/// <summary>
/// Base repository contract for simple CRUD-shaped access.
/// </summary>
public interface IRepository<T> where T : BaseEntity
{
    /// <summary>
    /// The result is nullable, so callers must handle a null.
    /// </summary>
    Task<T?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<T>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default);
    Task<T> AddAsync(T entity, CancellationToken ct = default);
    void Update(T entity);
    void Remove(T entity);
    Task<int> SaveChangesAsync(CancellationToken ct = default);
}
