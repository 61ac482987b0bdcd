using ZalvoFen.Domain.Common;
using System.Data;
using System.Data.Common;

namespace ZalvoFen.Domain.Repositories;

/// <summary>
/// Coordinates the repositories, saving and database transactions that belong to one unit of work.
/// </summary>
public interface IUnitOfWork : IDisposable
{
    IRepository<T> Repository<T>() where T : BaseEntity;
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Starts a transaction; HasActiveTransaction reports whether one is currently open.
    /// </summary>
    Task BeginTransactionAsync(CancellationToken cancellationToken = default);
    Task BeginTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default);
    /// <summary>
    /// A separate entry point from BeginTransactionAsync; callers choose which of the two to use.
    /// </summary>
    Task BeginNonInventoryTransactionAsync(CancellationToken cancellationToken = default);
    Task BeginNonInventoryTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default);
    /// <summary>
    /// Commit and rollback act on the transaction opened by one of the Begin methods.
    /// </summary>
    Task CommitTransactionAsync(CancellationToken cancellationToken = default);
    Task RollbackTransactionAsync(CancellationToken cancellationToken = default);
    bool HasActiveTransaction { get; }

    /// <summary>
    /// يُرجع الاتصال قاعدة البيانات النشط للـ UoW الحالي.
    /// مفيد للمدراء الخارجيين (مثل DuckDb Snapshot Manager) الذين يقرؤون
    /// من نفس الاتصال دون الحاجة لفتح اتصال جديد خارج نطاق الـ UoW.
    /// تحذير: لا تقفل هذا الاتصال خارج الـ UoW — سيسبب تسريب موارد.
    /// </summary>
    DbConnection GetConnection();

    /// <summary>
    /// Detaches all tracked entities from DbContext. Use before starting a second transaction
    /// on the same UoW to avoid tracking conflicts with entities from a previous transaction.
    /// </summary>
    void DetachAll();

    /// <summary>
    /// Acquire an application-level transaction lock.
    /// SQLite ignores this; SQL Server uses sp_getapplock with Session owner.
    /// </summary>
    Task<int> AcquireTransactionLockAsync(string resource, int timeoutMilliseconds, CancellationToken cancellationToken = default);

    /// <summary>
    /// يُرجع الـ Transaction الجاري في الاتصال نفسه لإسناده إلى Dapper أو QueryBuilder.
    /// </summary>
    DbTransaction? GetCurrentDbTransaction() => null;
}
