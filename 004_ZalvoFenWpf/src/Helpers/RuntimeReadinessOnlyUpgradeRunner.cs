/*
 * Wraps another upgrade runner so that status checks and preflight pass straight through, while
 * schema upgrade and database creation are refused. The refusal is returned as a completed result
 * instead of an exception, so callers handle it through their normal result path.
 */
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Wpf.Helpers;

/// <summary>
/// Daily runtime is readiness-only. Administrative schema work is available only through
/// the explicit isolated administrative entry point, never through the operator launcher.
/// </summary>
public sealed class RuntimeReadinessOnlyUpgradeRunner : ISafeDatabaseUpgradeRunner
{
    private readonly ISafeDatabaseUpgradeRunner _inner;

    public RuntimeReadinessOnlyUpgradeRunner(ISafeDatabaseUpgradeRunner inner) =>
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));

    public Task<UpgradeCheckResult> CheckStatusAsync(CancellationToken cancellationToken = default)
        => _inner.CheckStatusAsync(cancellationToken);

    public Task<DatabaseUpgradePreflightResult> PreflightAsync(CancellationToken cancellationToken = default)
        => _inner.PreflightAsync(cancellationToken);

    public Task<UpgradeExecutionResult> PerformUpgradeAsync(
        string? backupDirectory = null,
        CancellationToken cancellationToken = default)
    {
        // A token that is already cancelled gives a cancelled task, matching what an awaiting
        // caller would see from a real runner. backupDirectory is never used.
        if (cancellationToken.IsCancellationRequested)
            return Task.FromCanceled<UpgradeExecutionResult>(cancellationToken);

        // The inner runner is never called here. The result is built from false, placeholder
        // "Unknown" texts, zero, null and an explanatory Arabic message.
        return Task.FromResult(new UpgradeExecutionResult(
            false,
            "Unknown",
            "Unknown",
            0,
            null,
            "مسار الترقية الإدارية غير متاح في الوضع اليومي؛ لم تُنفذ أي تغييرات على قاعدة البيانات."));
    }

    public Task<UpgradeExecutionResult> PerformStartupDatabaseCreationAsync(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
            return Task.FromCanceled<UpgradeExecutionResult>(cancellationToken);

        return Task.FromResult(new UpgradeExecutionResult(
            false,
            "Unknown",
            "Unknown",
            0,
            null,
            "إنشاء قاعدة البيانات الإداري غير متاح في الوضع اليومي؛ استخدم المعالج الإداري المصرح له."));
    }
}
