/*
 * Backs a system-maintenance screen that reports database health, runs SQL Server backup, restore
 * and index rebuilds, clears in-memory state, and edits the encrypted connection string stored in
 * the settings file. Observable fields generated by the MVVM toolkit carry status text and form
 * input to the view. Relay commands do the work and wrap it in IsBusy and BusyMessage so the view
 * can show progress. The constructor starts a status check and loads the saved connection into the
 * form, and TestConnectionAsync must succeed before SaveConnectionSettingsAsync will store an
 * external server. Admin commands are gated by CanExecuteAdmin and again by an IsAdmin check
 * inside each body.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.SystemAdmin.Commands;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Wpf.Helpers;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Persistence.Data;
using System;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.SqlClient;

namespace ZalvoFen.Wpf.ViewModels;

public partial class SystemMaintenanceViewModel : ObservableObject
{
    /// <summary>
    /// Created once from the factory in the constructor and shared by every command; its connection
    /// string is also the source for the raw SqlConnection objects opened by the status, backup,
    /// restore and optimize commands.
    /// </summary>
    private readonly ZalvoFenDbContext _dbContext;
    private readonly IMediator _mediator;
    /// <summary>
    /// Supplies IsAdmin, which CanExecuteAdmin reads and each admin command reads again at its
    /// start.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;

    [ObservableProperty]
    private string _databaseStatus = "Checking...";

    [ObservableProperty]
    private string _lastBackupDate = "غير متوفر";

    [ObservableProperty]
    private string _systemVersion = "v1.7.5 (Enterprise Edition)";

    [ObservableProperty]
    private string _storageUsage = "Calculating...";

    /// <summary>
    /// Every command that sets this to true resets it in a finally block, so the busy indicator
    /// clears on success, on failure and on an early return inside the try.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _busyMessage = "جاري العمل...";

    // Connection Settings
    [ObservableProperty]
    private bool _isExternalConnection;

    /// <summary>
    /// The connection fields from here down are filled by LoadCurrentConnectionSettings only for a
    /// remote server, and TestConnectionAsync and SaveConnectionSettingsAsync read them;
    /// IsExternalConnection chooses between these fields and the built-in local string.
    /// </summary>
    [ObservableProperty]
    private string _serverIp = "";

    /// <summary>
    /// Keeps its default of 1433 when the saved DataSource has no comma-separated port.
    /// </summary>
    [ObservableProperty]
    private string _serverPort = "1433";

    [ObservableProperty]
    private string _databaseUsername = "";

    [ObservableProperty]
    private string _databasePassword = "";

    [ObservableProperty]
    private string _databaseName = "ZalvoFenEliteDB";

    [ObservableProperty]
    private string _connectionTestStatus = "";

    /// <summary>
    /// Only TestConnectionAsync sets this to true, and SaveConnectionSettingsAsync refuses to store
    /// an external server while it is false.
    /// </summary>
    [ObservableProperty]
    private bool _isConnectionSuccessful;

    public SystemMaintenanceViewModel(
        IDbContextFactory<ZalvoFenDbContext> contextFactory,
        IMediator mediator,
        ICurrentUserService currentUserService)
    {
        _dbContext = contextFactory.CreateDbContext();
        _mediator = mediator;
        _currentUserService = currentUserService;
        // The task is discarded. The status check runs on the calling thread until its first
        // await, and its own try/catch handles failures, so nothing needs to observe the task.
        _ = LoadSystemStatusAsync();
        LoadCurrentConnectionSettings();
    }

    private void LoadCurrentConnectionSettings()
    {
        try
        {
            // Reads ConnectionStrings:DefaultConnection; if any level is missing the value is
            // null, which becomes an empty string before Decrypt.
            var settingsPath = ApplicationDataPaths.GetSettingsPath();
            if (File.Exists(settingsPath))
            {
                var jsonNode = JsonNode.Parse(File.ReadAllText(settingsPath));
                var decryptedConn = jsonNode?["ConnectionStrings"]?["DefaultConnection"]?.ToString();
                decryptedConn = ConfigurationProtector.Decrypt(decryptedConn ?? string.Empty);

                // An empty result leaves every connection field at its default.
                if (!string.IsNullOrEmpty(decryptedConn))
                {
                    var builder = new SqlConnectionStringBuilder(decryptedConn);
                    // A DataSource of ".", "(local)" or one containing "localhost" counts as
                    // local; in that case only the flag changes and the other fields keep their
                    // defaults.
                    if (builder.DataSource == "." || builder.DataSource == "(local)" || builder.DataSource.Contains("localhost"))
                    {
                        IsExternalConnection = false;
                    }
                    else
                    {
                        IsExternalConnection = true;
                        var parts = builder.DataSource.Split(',');
                        ServerIp = parts[0];
                        if (parts.Length > 1) ServerPort = parts[1];
                        DatabaseName = builder.InitialCatalog;
                        DatabaseUsername = builder.UserID;
                        // Assigns the backing field directly rather than the generated property,
                        // so no change notification is raised for the password.
                        _databasePassword = builder.Password;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure (missing JSON nodes aside), such as invalid JSON or a decrypt or
            // connection-string parse error, is logged and shown in ConnectionTestStatus, so the
            // constructor never throws from here.
            UserErrorMessages.Log(ex, "SystemMaintenance.ReadSettings");
            ConnectionTestStatus = "تعذر قراءة الإعدادات الحالية. يرجى المحاولة مرة أخرى.";
        }
    }

    [RelayCommand]
    public async Task LoadSystemStatusAsync()
    {
        try
        {
            IsBusy = true;
            BusyMessage = "جاري فحص حالة النظام...";

            // The boolean picks one of the two status texts below.
            var conn = await _dbContext.Database.CanConnectAsync();
            DatabaseStatus = conn ? "متصل (Connected)" : "غير متصل (Disconnected)";

            // DataSource of the context's connection is the server name, so StorageUsage shows the
            // host and provider rather than a size.
            var dbPath = _dbContext.Database.GetDbConnection().DataSource;
            StorageUsage = $"Host: {dbPath} | Provider: SQL Server";

            try
            {
                // A separate connection queries msdb; if that fails, the error is only logged, and
                // DatabaseStatus and StorageUsage keep the values already set above.
                using var backupConn = new SqlConnection(_dbContext.Database.GetConnectionString());
                await backupConn.OpenAsync();
                using var backupCmd = new SqlCommand("SELECT MAX(backup_finish_date) FROM msdb.dbo.backupset WHERE database_name = @db", backupConn);
                // Filters backup history by the name of the database this connection actually
                // opened.
                backupCmd.Parameters.AddWithValue("@db", backupConn.Database);
                // MAX over no matching rows returns NULL, which arrives as DBNull and fails the
                // DateTime pattern, so LastBackupDate keeps its previous text.
                if (await backupCmd.ExecuteScalarAsync() is DateTime lastBackup)
                    LastBackupDate = lastBackup.ToString("yyyy-MM-dd HH:mm");
            }
            catch (Exception ex)
            {
                UserErrorMessages.Log(ex, "SystemMaintenance.LastBackup");
            }
        }
        catch (Exception)
        {
            // Reached when the connectivity check or host lookup throws; the backup-date lookup
            // has its own handler and never gets here.
            DatabaseStatus = "Error";
            System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Used as CanExecute by every admin command, so the view can disable them for non-admin users.
    /// </summary>
    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;



    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task BackupDatabaseAsync()
    {
        // Checks IsAdmin again so the command does nothing even when it is invoked directly while
        // CanExecute would be false.
        if (!_currentUserService.IsAdmin)
        {
            System.Windows.MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        try
        {
            var conn = _dbContext.Database.GetDbConnection();
            var dbName = conn.Database;
            // The suggested file name is the database name followed by a local timestamp in
            // yyyyMMdd_HHmmss form.
            var defaultFileName = $"{dbName}_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.bak";

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Backup Files (*.bak)|*.bak|All Files (*.*)|*.*",
                Title = "اختر مكان حفظ النسخة الاحتياطية",
                FileName = defaultFileName
            };

            // A cancelled dialog returns before IsBusy is set, and the finally block still sets it
            // to false.
            if (saveFileDialog.ShowDialog() != true)
                return;

            IsBusy = true;
            BusyMessage = "جاري إنشاء نسخة احتياطية (Backup)... يرجى الانتظار.";

            string backupFilePath = saveFileDialog.FileName;
            // A fresh SqlConnection is built from the context's connection string, so the backup
            // does not use the context's own connection.
            var connectionString = _dbContext.Database.GetConnectionString();

            using (var sqlConn = new Microsoft.Data.SqlClient.SqlConnection(connectionString))
            {
                await sqlConn.OpenAsync();

                // The database name is concatenated into the SQL, so only letters, digits,
                // underscore and hyphen are kept, e.g. "ZalvoFen.DB" becomes "ZalvoFenDB".
                // The result must still match the real database name or the command targets a
                // different one.
                var safeDbName = Regex.Replace(dbName, @"[^a-zA-Z0-9_\-]", "");
                // FORMAT and INIT overwrite any existing backup sets in the chosen file, and the
                // path is passed as a parameter. BACKUP TO DISK is written by the SQL Server
                // service, so the path is resolved on the server's machine.
                var sql = $"BACKUP DATABASE [{safeDbName}] TO DISK = @path WITH FORMAT, INIT, NAME = 'Full Backup of ZalvoFenDB'";

                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, sqlConn))
                {
                    cmd.Parameters.AddWithValue("@path", backupFilePath);
                    await cmd.ExecuteNonQueryAsync();

                    // Set from the local clock after the command completes, not read back from
                    // msdb.
                    LastBackupDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                    System.Windows.MessageBox.Show($"تم إنشاء النسخة الاحتياطية بنجاح.\n{backupFilePath}", "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
            }
        }
        catch (Exception)
        {
            System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task RestoreDatabaseAsync()
    {
        // Rechecks admin rights for the same reason as in the backup command.
        if (!_currentUserService.IsAdmin)
        {
            System.Windows.MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // Nothing is touched unless the user answers Yes to this warning.
        var result = System.Windows.MessageBox.Show(
            "تحذير: هذه العملية ستقوم بمسح البيانات الحالية واستبدالها بالنسخة الاحتياطية. هل أنت متأكد من الاستمرار؟",
            "تأكيد الاستعادة",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result != System.Windows.MessageBoxResult.Yes)
            return;

            try
            {
                // The name of the database to restore is read from the context's connection before
                // any dialog opens.
                var conn = _dbContext.Database.GetDbConnection();
                var currentDbName = conn.Database;

                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Backup Files (*.bak)|*.bak|All Files (*.*)|*.*",
                    Title = "اختر ملف النسخة الاحتياطية لاستعادته"
                };

                // Cancelling here returns inside the try, so the finally block still clears
                // IsBusy.
                if (openFileDialog.ShowDialog() != true)
                    return;

                IsBusy = true;
                BusyMessage = "جاري استعادة قاعدة البيانات... يرجى الانتظار وعدم إغلاق البرنامج.";

                var backupPath = openFileDialog.FileName;

                // We need to connect to the 'master' database to execute single_user, restore, multi_user commands.
                var connStringBuilder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(_dbContext.Database.GetDbConnection().ConnectionString);
                // Connecting to master lets the session alter and restore the target database
                // without holding it open itself.
                connStringBuilder.InitialCatalog = "master";

                using (var sqlConn = new Microsoft.Data.SqlClient.SqlConnection(connStringBuilder.ConnectionString))
                {
                    await sqlConn.OpenAsync();

                    // Step 1: Set to Single User Mode (Disconnect everyone) using ROLLBACK IMMEDIATE
                    var safeDbName = Regex.Replace(currentDbName, @"[^a-zA-Z0-9_\-]", "");
                    // ROLLBACK IMMEDIATE rolls back open transactions in other sessions and
                    // disconnects them, including those held by this application, so the restore
                    // can get exclusive access.
                    string singleUserSql = $"ALTER DATABASE {safeDbName} SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                    using (var cmd1 = new Microsoft.Data.SqlClient.SqlCommand(singleUserSql, sqlConn))
                    {
                        await cmd1.ExecuteNonQueryAsync();
                    }

                    // Step 2: Restore Database
                    string restoreSql = $"RESTORE DATABASE {safeDbName} FROM DISK = @path WITH REPLACE";
                    using (var cmd2 = new Microsoft.Data.SqlClient.SqlCommand(restoreSql, sqlConn))
                    {
                        cmd2.Parameters.AddWithValue("@path", backupPath);
                        // Increase timeout for restore operation as it can be slow
                        cmd2.CommandTimeout = 300;
                        await cmd2.ExecuteNonQueryAsync();
                    }

                    // Step 3: Set back to Multi User Mode
                    string multiUserSql = $"ALTER DATABASE {safeDbName} SET MULTI_USER";
                    // Reached only after a successful restore; if any step fails, the catch block
                    // below tries to switch back to multi-user mode.
                    using (var cmd3 = new Microsoft.Data.SqlClient.SqlCommand(multiUserSql, sqlConn))
                    {
                        await cmd3.ExecuteNonQueryAsync();
                    }
                }

                System.Windows.MessageBox.Show("تمت استعادة النسخة الاحتياطية بنجاح. سيتم إعادة تشغيل البرنامج لتطبيق التغييرات.", "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                // Restart the application
                var exeFilePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exeFilePath))
                {
                    // The new instance starts before Shutdown so it opens fresh connections to the
                    // restored database; if the executable path is empty, the current process
                    // keeps running.
                    System.Diagnostics.Process.Start(exeFilePath);
                    System.Windows.Application.Current?.Shutdown();
                }
            }
            catch (Exception)
            {
                // Covers a failure in any of the three steps as well as in the dialog or restart
                // code.
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

                // Recovery attempt: try to set multi_user mode if possible
                try
                {
                    var conn = _dbContext.Database.GetDbConnection();
                    var connStringBuilder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(conn.ConnectionString);
                    // The recovery path takes the database name from the connection string's
                    // InitialCatalog, then switches the builder to master as the main path does.
                    var currentDbName = connStringBuilder.InitialCatalog;
                    connStringBuilder.InitialCatalog = "master";

                    using (var sqlConn = new Microsoft.Data.SqlClient.SqlConnection(connStringBuilder.ConnectionString))
                    {
                        await sqlConn.OpenAsync();
                        var safeDbName = Regex.Replace(currentDbName, @"[^a-zA-Z0-9_\-]", "");
                        string multiUserSql = $"ALTER DATABASE {safeDbName} SET MULTI_USER";
                        using (var cmd3 = new Microsoft.Data.SqlClient.SqlCommand(multiUserSql, sqlConn))
                        {
                            await cmd3.ExecuteNonQueryAsync();
                        }
                    }
                }
                catch (Exception recEx)
                {
                    // If recovery also fails, the error is only written to the log file and the
                    // database may remain in single-user mode.
                    ApplicationDataPaths.AppendLog("error_log.txt", $"[Recovery] Failed MULTI_USER: {recEx.Message} at {DateTime.Now}\n");
                }
            }
            finally
            {
                IsBusy = false;
            }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task OptimizeDatabaseAsync()
    {
        // Admin recheck, as in the other admin commands.
        if (!_currentUserService.IsAdmin)
        {
            System.Windows.MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        try
        {
            IsBusy = true;
            BusyMessage = "جاري تحسين قاعدة البيانات وإعادة بناء الفهارس...";
            // sp_MSforeachtable runs the command once per user table, replacing '?' with the table
            // name. DBCC DBREINDEX with a blank index name rebuilds every index on that table with
            // a fill factor of 80, which leaves pages about 80 percent full.
            var sql = "EXEC sp_MSforeachtable @command1=\"DBCC DBREINDEX ('?', ' ', 80)\"";

            // A new connection built from the context's connection string, so the long-running
            // command does not occupy the shared context.
            using (var connection = new SqlConnection(_dbContext.Database.GetDbConnection().ConnectionString))
            {
                await connection.OpenAsync();
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, connection))
                {
                    cmd.CommandTimeout = 300; // 5 minutes
                    await cmd.ExecuteNonQueryAsync();
                }
            }

            System.Windows.MessageBox.Show("تم تحسين قاعدة البيانات وإعادة بناء الفهارس بنجاح.", "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception)
        {
            System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ClearCacheAsync()
    {
        try
        {
            IsBusy = true;
            BusyMessage = "جاري مسح الذاكرة المؤقتة...";

            // Detaches every entity tracked by the shared context, so later queries reload from
            // the database, and any unsaved tracked changes are dropped.
            _dbContext.ChangeTracker.Clear();

            // Deep memory cleanup
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
            // Waiting for finalizers between two blocking, compacting full collections lets the
            // second pass reclaim objects released by finalizers that ran after the first.
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);

            // Yields for half a second before the message box while IsBusy is still true.
            await Task.Delay(500);
            System.Windows.MessageBox.Show("تم مسح الذاكرة المؤقتة وتحرير الموارد العشوائية بنجاح.", "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception)
        {
            System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
        finally
        {
            IsBusy = false;
        }
    }



    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        try
        {
            IsBusy = true;
            BusyMessage = "جاري فحص الاتصال بالخادم الخارجي...";
            // Clearing the status and success flag first means a failed retest also blocks saving,
            // not only a first failed test.
            ConnectionTestStatus = "";
            IsConnectionSuccessful = false;

            // This return happens inside the try, so the finally block still clears IsBusy.
            if (string.IsNullOrWhiteSpace(ServerIp) || string.IsNullOrWhiteSpace(DatabaseName))
            {
                ConnectionTestStatus = "الرجاء إدخال عنوان الخادم واسم قاعدة البيانات.";
                return;
            }

            var builder = new SqlConnectionStringBuilder
            {
                DataSource = string.IsNullOrWhiteSpace(ServerPort) ? ServerIp : $"{ServerIp},{ServerPort}",
                InitialCatalog = DatabaseName,
                UserID = DatabaseUsername,
                Password = _databasePassword,
                TrustServerCertificate = true,
                ConnectTimeout = 5 // Max 5 seconds timeout
            };

            // Opening the connection is the whole test, and the connection is disposed when the
            // method exits.
            using var sqlConnection = new SqlConnection(builder.ConnectionString);
            await sqlConnection.OpenAsync();

            ConnectionTestStatus = "✅ الاتصال ناجح بالخادم.";
            IsConnectionSuccessful = true;
        }
        catch (Exception ex)
        {
            // Any open failure (network, login, or a missing database) ends here and leaves
            // IsConnectionSuccessful false.
            UserErrorMessages.Log(ex, "SystemMaintenance.TestConnection");
            ConnectionTestStatus = "❌ تعذر الاتصال بقاعدة البيانات. تأكد من الإعدادات ثم حاول مجدداً.";
            IsConnectionSuccessful = false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task SaveConnectionSettingsAsync()
    {
        if (!_currentUserService.IsAdmin)
        {
            System.Windows.MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // Only external settings need a passing test; local mode can always be saved.
        if (!IsConnectionSuccessful && IsExternalConnection)
        {
            System.Windows.MessageBox.Show("لا يمكنك حفظ الإعدادات قبل أن تنجح عملية فحص الاتصال.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        try
        {
            IsBusy = true;
            BusyMessage = "جاري حفظ إعدادات الاتصال...";

            var settingsPath = ApplicationDataPaths.GetSettingsPath();
            // The file must already exist because only its ConnectionStrings section is edited;
            // returning here still runs the finally block.
            if (!File.Exists(settingsPath))
            {
                System.Windows.MessageBox.Show("ملف الإعدادات appsettings.json غير موجود.", "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            string newConnStr;
            if (IsExternalConnection)
            {
                // Same builder as TestConnectionAsync but without ConnectTimeout, so the stored
                // string uses the default timeout.
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = string.IsNullOrWhiteSpace(ServerPort) ? ServerIp : $"{ServerIp},{ServerPort}",
                    InitialCatalog = DatabaseName,
                    UserID = DatabaseUsername,
                    Password = _databasePassword,
                    TrustServerCertificate = true
                };
                newConnStr = builder.ConnectionString;
            }
            else
            {
                // The ZALVOFEN_DB environment variable, when set, replaces the built-in local
                // connection string.
                newConnStr = Environment.GetEnvironmentVariable("ZALVOFEN_DB") ?? "Server=.;Database=ZalvoFenEliteDB;Trusted_Connection=True;TrustServerCertificate=True;";
            }

            var jsonText = File.ReadAllText(settingsPath);
            var jsonNode = JsonNode.Parse(jsonText);
            // Only an existing ConnectionStrings section receives the new value; the whole
            // document is then written back indented.
            if (jsonNode != null && jsonNode["ConnectionStrings"] != null)
            {
                // Stored encrypted, the form that LoadCurrentConnectionSettings decrypts when it
                // reads the file back.
                jsonNode["ConnectionStrings"]!["DefaultConnection"] = ConfigurationProtector.Encrypt(newConnStr);
            }

            var options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(settingsPath, jsonNode?.ToJsonString(options) ?? string.Empty);

            // The running context keeps its old connection string, so the new one takes effect
            // only after a restart.
            System.Windows.MessageBox.Show("تم حفظ إعدادات الاتصال بنجاح.\nيرجى إعادة تشغيل البرنامج لتطبيق التغييرات.", "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception)
        {
            System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
        await Task.CompletedTask; // async compliance
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task SeedMockDataAsync()
    {
        if (!_currentUserService.IsAdmin)
        {
            // Admin recheck, as in the other admin commands.
            System.Windows.MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // Warning
        var result = System.Windows.MessageBox.Show(
            "تحذير: هذه العملية ستقوم بإضافة بيانات وهمية للتجربة.\nلا تقم بذلك إذا كنت تستخدم البرنامج فعلياً ببيانات حقيقية.\nهل تريد الاستمرار؟",
            "تأكيد توليد البيانات",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Anything other than Yes leaves the database untouched.
        if (result != System.Windows.MessageBoxResult.Yes) return;

        // Set before the try; the finally block resets it whether the command succeeds, returns
        // false or throws.
        IsBusy = true;
        BusyMessage = "جاري توليد البيانات...";

        try
        {
            // The handler's boolean decides whether the success message appears; false ends
            // quietly with no message.
            var success = await _mediator.Send(new SeedMockDataCommand());

            if (success)
            {
                System.Windows.MessageBox.Show("تم توليد البيانات بنجاح!", "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // The shown text comes from UserErrorMessages.From with a context tag, unlike the
            // fixed messages in the other commands.
            System.Windows.MessageBox.Show(UserErrorMessages.From(ex, "SystemMaintenance.SeedData"), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
