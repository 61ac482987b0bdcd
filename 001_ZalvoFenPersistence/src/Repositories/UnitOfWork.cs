using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Persistence.Data;
using ZalvoFen.Persistence.Services;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace ZalvoFen.Persistence.Repositories
{
    /// <summary>
    /// Owns one DbContext created from the factory, together with at most one current transaction.
    /// </summary>
    public class UnitOfWork : IUnitOfWork
    {
        // Bounds how long a rollback round-trip may hang on a dead or stalled
        // connection. No public API exposes the underlying SqlCommand, so command
        // timeout cannot be set directly; per-call cancellation is the mechanism.
        public static readonly TimeSpan RollbackTimeout = TimeSpan.FromSeconds(30);

        private readonly ZalvoFenDbContext _dbContext;
        private IDbContextTransaction? _currentTransaction;
        /// <summary>
        /// Caches one repository per entity type, keyed by full type name, so all repositories
        /// share this context.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _repositories = new();

        public UnitOfWork(IDbContextFactory<ZalvoFenDbContext> contextFactory)
        {
            _dbContext = contextFactory.CreateDbContext();
        }

        public DbConnection GetConnection()
        {
            return _dbContext.Database.GetDbConnection();
        }

        public DbTransaction? GetCurrentDbTransaction()
        {
            return _currentTransaction?.GetDbTransaction();
        }

        /// <summary>
        /// True only between a begin call and a commit or rollback.
        /// </summary>
        public bool HasActiveTransaction => _currentTransaction != null;

        public IRepository<T> Repository<T>() where T : BaseEntity
        {
            return (IRepository<T>)_repositories.GetOrAdd(typeof(T).FullName!, _ => new GenericRepository<T>(_dbContext));
        }

        public async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            return await _dbContext.SaveChangesAsync(cancellationToken);
        }

        public Task BeginTransactionAsync(CancellationToken cancellationToken = default)
        {
            return BeginTransactionWithGoldFenceAsync(
                () => _dbContext.Database.BeginTransactionAsync(cancellationToken),
                acquireGoldItemsFence: true);
        }

        public Task BeginTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
        {
            return BeginTransactionWithGoldFenceAsync(
                () => _dbContext.Database.BeginTransactionAsync(isolationLevel, cancellationToken),
                acquireGoldItemsFence: true);
        }

        /// <summary>
        /// Skips the GoldItems write fence. Use it only for transactions that do not write
        /// GoldItems.
        /// </summary>
        public Task BeginNonInventoryTransactionAsync(CancellationToken cancellationToken = default)
        {
            return BeginTransactionWithGoldFenceAsync(
                () => _dbContext.Database.BeginTransactionAsync(cancellationToken),
                acquireGoldItemsFence: false);
        }

        public Task BeginNonInventoryTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
        {
            return BeginTransactionWithGoldFenceAsync(
                () => _dbContext.Database.BeginTransactionAsync(isolationLevel, cancellationToken),
                acquireGoldItemsFence: false);
        }

        private async Task BeginTransactionWithGoldFenceAsync(
            Func<Task<IDbContextTransaction>> beginTransaction,
            bool acquireGoldItemsFence)
        {
            // The transaction must exist before the fence runs, because the fence lock is scoped
            // to this transaction.
            _currentTransaction = await beginTransaction();

            // The fence is skipped on providers other than SQL Server, and when the caller asked
            // for a non-inventory transaction.
            if (!acquireGoldItemsFence || !_dbContext.Database.IsSqlServer())
            {
                return;
            }

            // The installed procedure owns a transaction-scoped SHARED endpoint
            // fence on GoldItems. Keeping this UPDLOCK probe until EF commit makes
            // the existing-row lookup and subsequent write one serializable unit;
            // an old snapshot upgrades to Conflict inside the elevated procedure.
            try
            {
                // The fence runs only if the procedure is installed. On a database without it, the
                // transaction proceeds with no fence.
                await _dbContext.Database.ExecuteSqlRawAsync(
                    GoldItemsWriteFenceSql.AcquireEarlySharedLockIfInstalledSql);
            }
            catch
            {
                // A failed fence leaves no half-open transaction behind; the original error is
                // then rethrown.
                await RollbackTransactionAsync();
                throw;
            }
        }

        public async Task CommitTransactionAsync(CancellationToken cancellationToken = default)
        {
            if (_currentTransaction != null)
            {
                await _currentTransaction.CommitAsync(cancellationToken);
                // If CommitAsync throws, the field stays set, so the caller can still roll back.
                await _currentTransaction.DisposeAsync();
                _currentTransaction = null;
            }
        }

        public async Task RollbackTransactionAsync(CancellationToken cancellationToken = default)
        {
            var transaction = _currentTransaction;
            if (transaction == null)
            {
                return;
            }

            // Clear the field first: dispose is still attempted on every failure
            // path below, and no method can act on the faulted transaction again.
            _currentTransaction = null;

            // XAct_ABORT=ON removes the transaction in the same statement when a
            // client-side error desynchronizes explicit ownership. Treat that
            // already-completed server state as authoritative and always try to
            // close the local EF transaction as well. If even that fails, close
            // the connection so the aborted transaction and its GoldItems fence
            // cannot leak back into the connection pool.
            bool needsConnectionReset = false;
            try
            {
                // Each rollback gets its own time bound, independent of any caller token, so
                // cleanup cannot hang without limit.
                using var bound = new CancellationTokenSource(RollbackTimeout);
                await transaction.RollbackAsync(bound.Token);
            }
            catch
            {
                // Treated as server-side completion (XACT_ABORT + state -2 path).
                needsConnectionReset = true;
            }

            try
            {
                await transaction.DisposeAsync();
            }
            catch
            {
                needsConnectionReset = true;
            }

            if (needsConnectionReset)
            {
                try
                {
                    await _dbContext.Database.CloseConnectionAsync();
                }
                catch
                {
                    // Nothing to do on an already-broken connection. The pool
                    // discards connections whose Reset() detect the leftover
                    // transaction rather than reusing them.
                }
            }

            // The aborted transaction may have discarded local patches while
            // EF still tracks their values; clear so stale state never saves.
            _dbContext.ChangeTracker.Clear();
        }

        public void Dispose()
        {
            _currentTransaction?.Dispose();
            _dbContext.Dispose();
        }

        public void DetachAll()
        {
            _dbContext.ChangeTracker.Clear();
        }

        public async Task<int> AcquireTransactionLockAsync(string resource, int timeoutMilliseconds, CancellationToken cancellationToken = default)
        {
            // Locks with owner 'Transaction' are released at commit or rollback, so a transaction
            // must already be open.
            if (_currentTransaction == null)
            {
                throw new InvalidOperationException("Application lock requires an active transaction.");
            }

            if (!_dbContext.Database.IsSqlServer())
            {
                // Application locks are SQL Server-only; fail closed instead of
                // pretending to enforce serialization on another provider.
                throw new NotSupportedException(
                    "Application locks are only supported on SQL Server; refusing to continue without serialization.");
            }

            var result = new SqlParameter("@result", SqlDbType.Int)
            {
                Direction = ParameterDirection.Output
            };

            await _dbContext.Database.ExecuteSqlRawAsync(
                "EXEC @result = sp_getapplock @Resource = @resource, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = @timeout",
                new object[]
                {
                    result,
                    new SqlParameter("@resource", resource),
                    new SqlParameter("@timeout", timeoutMilliseconds)
                },
                cancellationToken);

            // This is the raw sp_getapplock code: 0 or 1 means granted, a negative value means not
            // granted. Callers must check the sign themselves.
            return (int)result.Value;
        }
    }
}
