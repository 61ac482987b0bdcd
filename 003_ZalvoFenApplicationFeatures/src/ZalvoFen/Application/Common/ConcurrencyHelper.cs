using MediatR;
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Common;

/// <summary>
/// Retry helpers for optimistic-concurrency writes.
/// </summary>
public static class ConcurrencyHelper
{
    /// <summary>
    /// SQL Server error numbers treated as transient write conflicts:
    /// 1205 (deadlock victim), 2601/2627 (unique-constraint race), 3960
    /// (snapshot isolation update conflict).
    /// </summary>
    private static readonly int[] TransientSqlErrors = { 1205, 3960, 2601, 2627 };

    /// <summary>
    /// Walks the whole inner-exception chain and matches by exception type /
    /// SQL Server error number.
    /// </summary>
    public static bool IsTransientWriteConflict(Exception ex)
    {
        // The whole chain is walked because EF wraps provider errors in DbUpdateException.
        for (var e = ex; e != null; e = e.InnerException!)
        {
            if (e is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
                return true;

            // Matched by type name and reflection so this assembly needs no reference to a SQL
            // client package.
            if (e.GetType().Name == "SqlException")
            {
                var number = e.GetType().GetProperty("Number")?.GetValue(e);
                if (number is int n && Array.IndexOf(TransientSqlErrors, n) >= 0)
                    return true;
            }
        }
        return false;
    }

    public static async Task<T> ExecuteWithConflictRetryAsync<T>(
        Func<Task<T>> operation,
        int maxRetries = 3)
    {
        // Stops one short so the final call after the loop runs unguarded and its exception,
        // transient or not, reaches the caller. With maxRetries 3 there are three calls in total,
        // with waits of 100 and 200 ms between them.
        for (int retry = 0; retry < maxRetries - 1; retry++)
        {
            try
            {
                return await operation();
            }
            catch (Exception ex) when (IsTransientWriteConflict(ex))
            {
                // The wait grows linearly with each retry.
                await Task.Delay(100 * (retry + 1));
            }
        }

        return await operation();
    }

    /// <summary>
    /// General transient-write retry for concurrency conflicts and serialization failures.
    /// </summary>
    public static async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> operation, int maxRetries = 3)
    {
        int attempt = 0;
        while (true)
        {
            try
            {
                return await operation();
            }
            catch (Exception ex)
            {
                attempt++;
                // maxRetries counts total attempts, and non-conflict errors are rethrown at once.
                // With 3, waits are 100 and 200 ms.
                if (attempt >= maxRetries || !IsTransientWriteConflict(ex))
                    throw;
                await Task.Delay(100 * attempt);
            }
        }
    }

    /// <summary>General transient-write retry for task operations.</summary>
    public static async Task ExecuteWithRetryAsync(Func<Task> operation, int maxRetries = 3)
    {
        int attempt = 0;
        while (true)
        {
            try
            {
                // Same retry rules as the generic overload, for operations that return no value.
                await operation();
                return;
            }
            catch (Exception ex)
            {
                attempt++;
                if (attempt >= maxRetries || !IsTransientWriteConflict(ex))
                    throw;
                await Task.Delay(100 * attempt);
            }
        }
    }
}
