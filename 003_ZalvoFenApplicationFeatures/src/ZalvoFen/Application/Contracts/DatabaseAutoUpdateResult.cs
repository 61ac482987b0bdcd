namespace ZalvoFen.Application.Contracts;

/// <summary>
/// Outcome of DatabaseAutoUpdater.EnsureDatabaseUpToDateAsync; Message is shown to the user.
/// </summary>
public record DatabaseAutoUpdateResult(bool Success, string Message, int MigrationsApplied);
