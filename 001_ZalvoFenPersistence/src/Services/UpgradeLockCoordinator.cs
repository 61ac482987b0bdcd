/*
 * Coordinates database upgrades with running instances through a SQL Server application lock on
 * one fixed resource. The lock is owned by the connection's session, not by a transaction.
 * Upgraders request it Exclusive with a wait, and runtime instances request it Shared with zero
 * wait, so the two modes exclude each other while shared holders can coexist. Because the lock
 * lasts as long as the session, the given connection must stay open while the lock is held.
 * Release happens explicitly or through DisposeAsync.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoFen.Persistence.Services
{
    public class UpgradeLockCoordinator : IAsyncDisposable
    {
        private const string LockResource = "ZalvoFen_DbUpgrade_Lock";
        private readonly DbConnection _connection;
        private bool _lockHeld;

        public UpgradeLockCoordinator(DbConnection connection)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        public Task<bool> TryAcquireUpgradeLockAsync(int timeoutMs = 5000, CancellationToken cancellationToken = default)
        {
            return TryAcquireAsync("Exclusive", timeoutMs, cancellationToken);
        }

        public Task<bool> TryAcquireRuntimeLockAsync(CancellationToken cancellationToken = default)
        {
            return TryAcquireAsync("Shared", 0, cancellationToken);
        }

        private async Task<bool> TryAcquireAsync(string mode, int timeoutMs, CancellationToken cancellationToken)
        {
            // Opens the connection if needed and leaves it open afterward, because closing it
            // would end the session and drop the lock.
            if (_connection.State != ConnectionState.Open)
            {
                await _connection.OpenAsync(cancellationToken);
            }

            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
            DECLARE @result INT;
            EXEC @result = sp_getapplock 
                @Resource = @resource, 
                @LockMode = @mode,
                @LockOwner = 'Session', 
                @LockTimeout = @timeout;
            SELECT @result;";

            var pResource = cmd.CreateParameter();
            pResource.ParameterName = "@resource";
            pResource.Value = LockResource;
            cmd.Parameters.Add(pResource);

            var pMode = cmd.CreateParameter();
            pMode.ParameterName = "@mode";
            pMode.Value = mode;
            cmd.Parameters.Add(pMode);

            var pTimeout = cmd.CreateParameter();
            pTimeout.ParameterName = "@timeout";
            pTimeout.Value = timeoutMs;
            cmd.Parameters.Add(pTimeout);

            var resultCode = Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken));

            // sp_getapplock returns 0 or 1 when the lock is granted and a negative code on
            // timeout, cancellation, deadlock or error. For example, a Shared request with zero
            // timeout against a held Exclusive lock gets a negative code and returns false. Each
            // call overwrites _lockHeld with its own outcome.
            _lockHeld = resultCode >= 0;
            return _lockHeld;
        }

        public async Task ReleaseUpgradeLockAsync(CancellationToken cancellationToken = default)
        {
            if (!_lockHeld) return;

            // On a closed connection the session is already gone, and the lock with it, so only
            // the flag is cleared.
            if (_connection.State == ConnectionState.Open)
            {
                try
                {
                    using var cmd = _connection.CreateCommand();
                    cmd.CommandText = @"
                    DECLARE @result INT;
                    EXEC @result = sp_releaseapplock 
                        @Resource = @resource, 
                        @LockOwner = 'Session';
                    SELECT @result;";

                    var pResource = cmd.CreateParameter();
                    pResource.ParameterName = "@resource";
                    pResource.Value = LockResource;
                    cmd.Parameters.Add(pResource);

                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
                catch
                {
                    // Safe fallback - session lock will auto-release on connection termination
                }
            }
            _lockHeld = false;
        }

        public async ValueTask DisposeAsync()
        {
            await ReleaseUpgradeLockAsync();
        }
    }
}
