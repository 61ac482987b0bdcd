/*
 * Writes a full SQL Server backup of the application database to the automatic backup folder,
 * after first pruning the oldest .bak files there. ExecuteSilentBackupAsync lets no exception
 * escape: any failure ends in the outer catch, which logs it and also swallows a failing log
 * write. The DbContext is created once in the constructor and reused for every call.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Threading.Tasks;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Persistence.Data;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Application.Common.Interfaces;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Text.RegularExpressions;

namespace ZalvoFen.Wpf.Services
{
    public class AutoBackupService : ZalvoFen.Application.Common.Interfaces.IAutoBackupService
    {
        private readonly ZalvoFenDbContext _dbContext;

        public AutoBackupService(IDbContextFactory<ZalvoFenDbContext> contextFactory)
        {
            _dbContext = contextFactory.CreateDbContext();
        }

        public async Task ExecuteSilentBackupAsync()
        {
            try
            {
                // Only the database name is read from the context's connection; the backup itself
                // runs on a separate SqlConnection opened from the same connection string.
                var connection = _dbContext.Database.GetDbConnection();
                var dbName = connection.Database;
                
                var backupsPath = ApplicationDataPaths.GetAutomaticBackupDirectory();
                    
                if (!Directory.Exists(backupsPath))
                {
                    Directory.CreateDirectory(backupsPath);
                }

                // 1. Cleanup old backups, keeping the five newest
                var dirInfo = new DirectoryInfo(backupsPath);
                var existingBackups = dirInfo.GetFiles("*.bak");
                // Files are sorted oldest first by creation time, so with eight backups the three
                // oldest are deleted and five remain before the new one is added. A failed delete
                // is logged and the loop goes on.
                if (existingBackups.Length > 5)
                {
                    Array.Sort(existingBackups, (a, b) => a.CreationTime.CompareTo(b.CreationTime));
                    var filesToDelete = existingBackups.Length - 5;
                    for (int i = 0; i < filesToDelete; i++)
                    {
                        try
                        {
                            existingBackups[i].Delete();
                        }
                        catch (Exception ex)
                        {
                            ApplicationDataPaths.AppendLog("auto_backup_error.txt",
                                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Cleanup failed: {ex.Message}\n");
                        }
                    }
                }

                // 2. Create New Backup
                var fileName = $"{dbName}_AutoBackup_{DateTime.Now:yyyyMMdd_HHmmss}.bak";
                var backupFilePath = Path.Combine(backupsPath, fileName);
                
                var connectionString = _dbContext.Database.GetConnectionString();
                using var sqlConn = new SqlConnection(connectionString);
                await sqlConn.OpenAsync();

                // Sanitize dbName to prevent SQL Injection
                var safeDbName = Regex.Replace(dbName, @"[^a-zA-Z0-9_\-]", "");
                
                // The bracketed name has been stripped to ASCII letters, digits, underscore and
                // hyphen so it cannot close the brackets, while the path is passed as a parameter.
                // SQL Server resolves that path on its own machine, and FORMAT with INIT
                // overwrites any existing backup in the file.
                var sql = "BACKUP DATABASE [" + safeDbName + "] TO DISK = @path WITH FORMAT, INIT, NAME = 'Auto Backup of ZalvoFenDB'";
                using var cmd = new SqlCommand(sql, sqlConn);
                cmd.Parameters.AddWithValue("@path", backupFilePath);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex) 
            { 
                // Silent failure: log only
                try
                {
                    ApplicationDataPaths.AppendLog("auto_backup_error.txt",
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Backup failed: {ex.Message}\n");
                }
                catch { }
            }
        }
    }
}
