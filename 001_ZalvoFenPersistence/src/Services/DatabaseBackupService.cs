/*
 * Takes a connection to a SQL Server database, opens it if needed and checks that it points at the
 * named database. It then picks a folder: the given one, or one read from the server's properties.
 * It writes a copy-only, checksummed backup there and reads the file back with RESTORE VERIFYONLY
 * before returning its path. A failure in either step becomes an InvalidOperationException, so the
 * caller can stop before changing anything.
 */
using ZalvoFen.Application.Common.Interfaces;
using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoFen.Persistence.Services;

public class DatabaseBackupService : IDatabaseBackupService
{
    
    public async Task<string> CreateVerifiedBackupAsync(
        System.Data.Common.DbConnection connection,
        string dbName,
        string? backupDirectory = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        // The names are compared ordinally, so a difference in case alone fails. A mismatch throws
        // before any backup is written.
        if (!string.Equals(connection.Database, dbName, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("اسم قاعدة النسخ الاحتياطي لا يطابق اتصال الترقية.");
        }

        // A null or blank argument falls back to the server query. That query returns null on any
        // error, and the next check turns that null into an exception.
        var directory = string.IsNullOrWhiteSpace(backupDirectory)
            ? await GetServerDefaultBackupPathAsync(connection, cancellationToken)
            : backupDirectory;

        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("تعذر تحديد مجلد النسخ الاحتياطي على خادم SQL. لم يبدأ التحديث.");
        }

        // Drops every character that is invalid in a file name, so "a/b" becomes "ab".
        var safeName = string.Concat(dbName.Split(System.IO.Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        // The UTC timestamp plus a GUID keeps each run's file name unique, so an earlier backup is
        // never overwritten.
        var fileName = $"{safeName}_AutoUpgrade_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.bak";
        var backupFilePath = System.IO.Path.Combine(directory, fileName);

        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandTimeout = 300; 
            // Doubling each ']' keeps the name inside one bracketed identifier. The path goes in
            // as a parameter instead.
            cmd.CommandText = "BACKUP DATABASE [" + dbName.Replace("]", "]]", StringComparison.Ordinal) + "] TO DISK = @path WITH COPY_ONLY, CHECKSUM;";
            SetBackupPath(cmd, backupFilePath);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("فشل إنشاء النسخة الاحتياطية لقاعدة البيانات (" + dbName + ") قبل الترقية. تم إيقاف عملية التحديث للحفاظ على أمان البيانات. التفاصيل: " + ex.Message, ex);
        }

        // Verification reads back the same file path that the backup step wrote.
        try
        {
            using var verifyCmd = connection.CreateCommand();
            verifyCmd.CommandTimeout = 300;
            verifyCmd.CommandText = "RESTORE VERIFYONLY FROM DISK = @path WITH CHECKSUM;";
            SetBackupPath(verifyCmd, backupFilePath);
            await verifyCmd.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("فشل التحقق من سلامة النسخة الاحتياطية عبر RESTORE VERIFYONLY. تم إيقاف الترقية لمنع أي مخاطرة بالبيانات. التفاصيل: " + ex.Message, ex);
        }

        return backupFilePath;
    }

    private static void SetBackupPath(DbCommand command, string path)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = "@path";
        parameter.Value = path;
        command.Parameters.Add(parameter);
    }

    private static async Task<string?> GetServerDefaultBackupPathAsync(
        DbConnection connection,
        CancellationToken cancellationToken)
    {
        try
        {
            using var cmd = connection.CreateCommand();
            // Uses the instance's default backup path, with an empty value treated as missing.
            // Only on LocalDB does it fall back to the default data path; otherwise the result is
            // NULL.
            cmd.CommandText = """
SELECT COALESCE(NULLIF(CONVERT(nvarchar(4000),SERVERPROPERTY('InstanceDefaultBackupPath')),N''),
    CASE WHEN SERVERPROPERTY('IsLocalDB')=1
        THEN CONVERT(nvarchar(4000),SERVERPROPERTY('InstanceDefaultDataPath')) END);
""";
            var result = await cmd.ExecuteScalarAsync(cancellationToken);
            return result?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
