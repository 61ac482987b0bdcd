/*
 * Implements IRepository<T> over one DbSet of the shared ZalvoFenDbContext. Every write method
 * only changes EF's change tracker. Nothing reaches the database until the context's
 * SaveChangesAsync runs, which UnitOfWork exposes alongside one cached repository per entity type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Persistence.Data;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Persistence.Repositories
{
    public class GenericRepository<T> : IRepository<T> where T : BaseEntity
    {
        protected readonly ZalvoFenDbContext _dbContext;
        protected readonly DbSet<T> _dbSet;

        public GenericRepository(ZalvoFenDbContext dbContext)
        {
            _dbContext = dbContext;
            _dbSet = _dbContext.Set<T>();
        }

        public async Task<T?> GetByIdAsync(Guid id)
        {
            // FindAsync returns a tracked instance first, before going to the database. A missing
            // id gives null, as IRepository states and its callers check.
            return await _dbSet.FindAsync(id);
        }

        public async Task<IReadOnlyList<T>> GetAllAsync()
        {
            return await _dbSet.ToListAsync();
        }

        public async Task AddAsync(T entity)
        {
            await _dbSet.AddAsync(entity);
        }

        public void Update(T entity)
        {
            // Setting Modified attaches a detached entity and marks all of its properties as
            // changed, so the save writes every column, not only the ones that were altered.
            _dbContext.Entry(entity).State = EntityState.Modified;
        }

        public void Delete(T entity)
        {
            // The check matches substrings of the runtime class name, so a class named
            // "SalesInvoiceLine" or "PaymentVoucherItem" is refused as well. Any other entity is
            // soft-deleted through its SoftDelete and then marked Modified, which turns the
            // removal into an UPDATE on save.
            if (entity.GetType().Name.Contains("JournalEntry") ||
                entity.GetType().Name.Contains("Invoice") ||
                entity.GetType().Name.Contains("Receipt") ||
                entity.GetType().Name.Contains("Voucher") ||
                entity.GetType().Name.Contains("AuditLog"))
            {
                throw new InvalidOperationException("Hard deletes are strictly prohibited for audit and financial integrity.");
            }

            entity.SoftDelete();
            Update(entity);
        }

        public IQueryable<T> Query()
        {
            return _dbSet.AsQueryable();
        }
    }
}
