/*
 * Generic repository contract for BaseEntity types; Query returns IQueryable so callers can
 * compose filters.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Repositories;

public interface IRepository<T> where T : BaseEntity
{
    Task<T?> GetByIdAsync(Guid id);
    Task<IReadOnlyList<T>> GetAllAsync();
    Task AddAsync(T entity);
    void Update(T entity);
    void Delete(T entity);
    IQueryable<T> Query();
}
