using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Interfaces;
using RetailPOS.Domain.Common;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Repositories;

/// <summary>
/// IRepository over the scope's RetailPosDbContext. Reads go through the soft-delete filter;
/// changes are stored when SaveChangesAsync runs.
/// </summary>
public class EfRepository<T> : IRepository<T> where T : BaseEntity
{
    private readonly RetailPosDbContext _db;

    public EfRepository(RetailPosDbContext db) => _db = db;

    public async Task<T?> GetByIdAsync(int id, CancellationToken ct = default)
        => await _db.Set<T>().FirstOrDefaultAsync(e => e.Id == id, ct);

    public async Task<IReadOnlyList<T>> GetAllAsync(CancellationToken ct = default)
        => await _db.Set<T>().ToListAsync(ct);

    public async Task<IReadOnlyList<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default)
        => await _db.Set<T>().Where(predicate).ToListAsync(ct);

    public async Task<T> AddAsync(T entity, CancellationToken ct = default)
    {
        // Only starts tracking the entity; nothing is written until SaveChangesAsync, and the same
        // instance passed in is returned.
        await _db.Set<T>().AddAsync(entity, ct);
        return entity;
    }

    /// <summary>
    /// Marks the entity as modified so all of its properties are written on the next save, not just
    /// the ones that changed.
    /// </summary>
    public void Update(T entity) => _db.Set<T>().Update(entity);

    public void Remove(T entity) => _db.Set<T>().Remove(entity);

    /// <summary>
    /// Saves every pending change tracked by this context, including changes made through other
    /// repositories that share it.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken ct = default) => _db.SaveChangesAsync(ct);
}
