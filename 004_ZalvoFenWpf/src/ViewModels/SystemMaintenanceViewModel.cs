/*
 * Backs the system maintenance screen: it shows database status and the last backup time, and runs
 * admin-only operations against the SQL Server database behind one EF Core context. Status checks
 * and cache clearing use the context created in the constructor. Backup, restore, re-indexing and
 * connection tests open their own SqlConnection objects, built from that context's connection
 * string or from the edited fields. Connection settings go from the settings JSON file through
 * decryption into the server, port, user and database fields, and return to the same file through
 * a connection test and encryption. Each async operation that gets past its guards sets IsBusy and
 * BusyMessage, then clears IsBusy in a finally block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Persistence.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.IO;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Diagnostics;

using ZalvoFen.Application.Features.SystemAdmin.Commands;
using MediatR;
using System.Text.RegularExpressions;
using ZalvoFen.Wpf.Helpers;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class SystemMaintenanceViewModel : ObservableObject
    {
        /// <summary>
        /// Created once from the factory in the constructor and kept for the view model's lifetime.
        /// The status check, the backup name lookup, the restore connection string and cache
        /// clearing all read this same instance.
        /// </summary>
        private readonly ZalvoFenDbContext _dbContext;
        /// <summary>
        /// Sends the settings query for the last backup time and the mock data seeding command.
        /// </summary>
        private readonly IMediator _mediator;
        /// <summary>
        /// Its IsAdmin value feeds CanExecuteAdmin, and the admin-only commands check it again
        /// inside their bodies.
        /// </summary>
        private readonly ICurrentUserService _currentUserService;

        /// <summary>
        /// The ObservableProperty generator turns each of these fields into a public property, for
        /// example DatabaseStatus, that raises change notifications for the view.
        /// </summary>
        [ObservableProperty]
        private string _databaseStatus = "Checking...";

        [ObservableProperty]
        private string _lastBackupDate = "غير متوفر";

        [ObservableProperty]
        private string _systemVersion = "v1.7.6 (Enterprise Edition)";

        /// <summary>
        /// Despite its name, LoadSystemStatusAsync fills this with the connection's host and
        /// provider, not with any storage figure.
        /// </summary>
        [ObservableProperty]
        private string _storageUsage = "Calculating...";

        /// <summary>
        /// Shared by all long operations, which set it on entry and clear it in their finally
        /// blocks.
        /// </summary>
        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private string _busyMessage = "جاري العمل...";

        [ObservableProperty]
        private bool _isExternalConnection;

        [ObservableProperty]
        private string _serverIp = "";

        /// <summary>
        /// Defaults to the standard SQL Server TCP port. LoadCurrentConnectionSettings replaces it
        /// only when the stored data source carries a ",port" suffix.
        /// </summary>
        [ObservableProperty]
        private string _serverPort = "1433";

        [ObservableProperty]
        private string _databaseUsername = "";

        /// <summary>
        /// Every method reads and writes the backing field directly instead of the generated
        /// DatabasePassword property, so loading a password raises no change notification for it.
        /// </summary>
        [ObservableProperty]
        private string _databasePassword = "";

        [ObservableProperty]
        private string _databaseName = "ZalvoFenEliteDB";

        [ObservableProperty]
        private string _connectionTestStatus = "";

        /// <summary>
        /// SaveConnectionSettingsAsync checks this flag. External settings can be saved only after
        /// TestConnectionAsync has set it to true.
        /// </summary>
        [ObservableProperty]
        private bool _isConnectionSuccessful;

        public SystemMaintenanceViewModel(IDbContextFactory<ZalvoFenDbContext> contextFactory, IMediator mediator, ICurrentUserService currentUserService, IAutoBackupService autoBackupService)
        {
            // The context comes from a factory, so this view model owns its own instance instead
            // of sharing a scoped one.
            _dbContext = contextFactory.CreateDbContext();
            _mediator = mediator;
            _currentUserService = currentUserService;
            _autoBackupService = autoBackupService;
            // These three commands are built by hand because their methods carry no RelayCommand
            // attribute. The user service is assigned first so CanExecuteAdmin has something to
            // read.
            ChooseAutoBackupFolderCommand = new RelayCommand(ChooseAutoBackupFolder, CanExecuteAdmin);
            ResetAutoBackupFolderCommand = new RelayCommand(ResetAutoBackupFolder, CanExecuteAdmin);
            AutoBackupNowCommand = new AsyncRelayCommand(AutoBackupNowAsync, CanExecuteAdmin);
            LoadAutoBackupSettings();
            // Not awaited: the constructor returns while the connection check is still running,
            // and the results reach the view later through property notifications.
            LoadSystemStatusAsync();
            LoadCurrentConnectionSettings();
        }

        /// <summary>
        /// Fills the external connection fields from the stored connection string. If the file is
        /// missing, the string is empty, or the data source is local, the fields keep their
        /// defaults.
        /// </summary>
        private void LoadCurrentConnectionSettings()
        {
            try
            {
                string settingsPath = ApplicationDataPaths.GetSettingsPath();
                if (File.Exists(settingsPath))
                {
                    string json = File.ReadAllText(settingsPath);
                    var node = System.Text.Json.Nodes.JsonNode.Parse(json);
                    // The null-conditional chain yields null when either JSON section is absent.
                    // The code below then turns that null into an empty string, which skips the
                    // parsing.
                    var connectionString = node?["ConnectionStrings"]?["DefaultConnection"]?.ToString();
                    // The configuration may be stored encrypted.
                    connectionString = ConfigurationProtector.Decrypt(connectionString ?? string.Empty);
                    
                    if (!string.IsNullOrEmpty(connectionString))
                    {
                        var builder = new SqlConnectionStringBuilder(connectionString);
                        
                        // Check if it's external (not local)
                        if (builder.DataSource != "." && builder.DataSource != "(local)" && !builder.DataSource.Contains("localhost"))
                        {
                            IsExternalConnection = true;
                            
                            // Split port if exists
                            var parts = builder.DataSource.Split(',');
                            ServerIp = parts[0];
                            if (parts.Length > 1)
                            {
                                ServerPort = parts[1];
                            }
                            
                            DatabaseName = builder.InitialCatalog;
                            DatabaseUsername = builder.UserID;
                            _databasePassword = builder.Password;
                        }
                        else
                        {
                            IsExternalConnection = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse or decrypt failure is logged under this context tag. The user sees
                // only a generic status message, and the fields keep whatever values were set
                // before the failure.
                UserErrorMessages.Log(ex, "SystemMaintenance.ReadSettings");
                ConnectionTestStatus = "تعذر قراءة الإعدادات الحالية. يرجى المحاولة مرة أخرى.";
            }
        }

        /// <summary>
        /// The generator exposes this as LoadSystemStatusCommand, with no CanExecute condition, so
        /// any user can refresh the status.
        /// </summary>
        [RelayCommand]
        public async Task LoadSystemStatusAsync()
        {
            try
            {
                IsBusy = true;
                BusyMessage = "جاري فحص حالة النظام...";
                // Check Database Connection
                bool canConnect = await _dbContext.Database.CanConnectAsync();
                DatabaseStatus = canConnect ? "متصل (Connected)" : "غير متصل (Disconnected)";
                
                string dataSource = _dbContext.Database.GetDbConnection().DataSource;
                StorageUsage = $"Host: {dataSource} | Provider: SQL Server";
                
                // LastBackup is nullable. The next line formats it as "yyyy-MM-dd HH:mm" when it
                // is present and falls back to the not-available text otherwise.
                var lastBackup = (await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery())).LastBackup;
                LastBackupDate = lastBackup?.ToString("yyyy-MM-dd HH:mm") ?? "غير متوفر";
            }
            catch (Exception)
            {
                // The exception is neither logged nor shown. Only the status text and a generic
                // message box tell the user that something failed.
                DatabaseStatus = "Error";
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ---- النسخ الاحتياطي التلقائي ----
        private readonly IAutoBackupService _autoBackupService;

        [ObservableProperty]
        private string _autoBackupFolderText = string.Empty;

        [ObservableProperty]
        private string _autoBackupStatus = string.Empty;

        public IRelayCommand ChooseAutoBackupFolderCommand { get; }
        public IRelayCommand ResetAutoBackupFolderCommand { get; }
        public IAsyncRelayCommand AutoBackupNowCommand { get; }

        private void LoadAutoBackupSettings()
        {
            // Each helper below loads a fresh copy of the settings, changes it, saves it, and then
            // calls this method again so both displayed texts match what is now on disk.
            var s = AutoBackupSettings.Load();
            // A blank Folder means the default location is in use, so the text shows the folder
            // AutoBackupService.TargetFolder computes for these settings.
            AutoBackupFolderText = string.IsNullOrWhiteSpace(s.Folder)
                ? "المجلد الافتراضي: " + AutoBackupService.TargetFolder(s)
                : s.Folder!;
            AutoBackupStatus = s.LastResult ?? "لم تُؤخذ نسخة تلقائية بعد.";
        }

        private void ChooseAutoBackupFolder()
        {
            var dlg = new OpenFolderDialog { Title = "اختر مجلد النسخ الاحتياطي التلقائي" };
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as "no choice made".
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
            {
                var s = AutoBackupSettings.Load();
                s.Folder = dlg.FolderName;
                s.Save();
                LoadAutoBackupSettings();
                if (MessageBox.Show("تم حفظ المجلد. سيأخذ البرنامج نسخة عند كل تشغيل وعند كل إغلاق، ويحذف النسخ التلقائية الأقدم من 30 يوماً.\n\nهل تريد تجربة المجلد الآن بأخذ نسخة؟",
                        "النسخ التلقائي", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The task is discarded on purpose. AutoBackupNowAsync catches its own backup
                    // errors and reports them in a message box, so nothing is awaited here.
                    _ = AutoBackupNowAsync();
                }
            }
        }

        private void ResetAutoBackupFolder()
        {
            var s = AutoBackupSettings.Load();
            // Clearing Folder returns to the default target folder, as LoadAutoBackupSettings then
            // shows.
            s.Folder = null;
            s.Save();
            LoadAutoBackupSettings();
        }

        /// <summary>
        /// Has no admin check of its own. Access is limited by the command's CanExecuteAdmin and by
        /// ChooseAutoBackupFolder, which already requires the same admin command condition.
        /// </summary>
        private async Task AutoBackupNowAsync()
        {
            IsBusy = true;
            BusyMessage = "جاري أخذ نسخة احتياطية في مجلد النسخ التلقائي...";
            try
            {
                var path = await _autoBackupService.BackupNowAsync("يدوي");
                // The time shown is the client's clock at completion, not a value read back from
                // the server or the settings.
                LastBackupDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                MessageBox.Show("تمت النسخة بنجاح:\n" + path, "النسخ التلقائي", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The message points at folder permissions because the backup file is written by
                // the SQL Server service account, not by this process.
                MessageBox.Show("تعذّر أخذ النسخة في هذا المجلد. تأكد أن المجلد موجود وأن خادم SQL يملك صلاحية الكتابة فيه (المجلدات مثل D:\\Backups تعمل عادةً، وسطح المكتب قد يُرفض).\n\nالتفاصيل: " + ex.Message,
                    "النسخ التلقائي", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                IsBusy = false;
                // Reloading in finally refreshes the folder and status texts from disk whether the
                // backup succeeded or failed.
                LoadAutoBackupSettings();
            }
        }

        /// <summary>
        /// Read each time a command's CanExecute is evaluated. The admin-only methods also repeat
        /// this check in their bodies.
        /// </summary>
        private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

        /// <summary>
        /// Exposed as BackupDatabaseCommand, which is enabled only when CanExecuteAdmin returns
        /// true.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task BackupDatabaseAsync()
        {
            if (!_currentUserService.IsAdmin)
            {
                MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                var dbConnection = _dbContext.Database.GetDbConnection();
                var dbName = dbConnection.Database;
                // Produces names like "MyDb_Backup_yyyyMMdd_HHmmss.bak", using the database name
                // from the context's connection and the local time.
                var defaultFileName = $"{dbName}_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.bak";

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Backup Files (*.bak)|*.bak|All Files (*.*)|*.*",
                    Title = "اختر مكان حفظ النسخة الاحتياطية",
                    FileName = defaultFileName
                };

                // IsBusy is set only after the dialog, so cancelling it returns without ever
                // showing the busy overlay.
                if (saveFileDialog.ShowDialog() != true)
                    return;

                IsBusy = true;
                BusyMessage = "جاري إنشاء نسخة احتياطية (Backup)... يرجى الانتظار.";

                var backupFilePath = saveFileDialog.FileName;
                // A separate SqlConnection built from this string runs the BACKUP statement, which
                // leaves the EF context's own connection state untouched.
                var connectionString = _dbContext.Database.GetConnectionString();

                using var sqlConn = new SqlConnection(connectionString);
                await sqlConn.OpenAsync();

                // Sanitize database name for SQL query (basic prevention)
                var safeDbName = Regex.Replace(dbName, @"[^a-zA-Z0-9_\-]", "");

                // Using dynamic T-SQL
                var backupQuery = $"BACKUP DATABASE [{safeDbName}] TO DISK = @path WITH FORMAT, INIT, NAME = 'Full Backup of ZalvoFenDB'";
                using var cmd = new SqlCommand(backupQuery, sqlConn);
                // The file path goes in as a parameter. The database name cannot, because it is an
                // identifier, so it is filtered to letters, digits, underscore and hyphen first.
                // For example, "My DB.2" becomes "MyDB2".
                cmd.Parameters.AddWithValue("@path", backupFilePath);

                // With FORMAT and INIT, any existing backup sets in the chosen file are
                // overwritten instead of appended. The path is resolved on the SQL Server machine.
                await cmd.ExecuteNonQueryAsync();

                LastBackupDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                MessageBox.Show($"تم إنشاء النسخة الاحتياطية بنجاح.\n{backupFilePath}", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception)
            {
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task RestoreDatabaseAsync()
        {
            if (!_currentUserService.IsAdmin)
            {
                MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The confirmation comes before the file dialog, so declining it leaves the database
            // untouched and no connection is opened.
            if (MessageBox.Show("تحذير: هذه العملية ستقوم بمسح البيانات الحالية واستبدالها بالنسخة الاحتياطية. هل أنت متأكد من الاستمرار؟", "تأكيد الاستعادة", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                var dbConnection = _dbContext.Database.GetDbConnection();
                var dbName = dbConnection.Database;

                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Backup Files (*.bak)|*.bak|All Files (*.*)|*.*",
                    Title = "اختر ملف النسخة الاحتياطية لاستعادته"
                };

                if (openFileDialog.ShowDialog() != true)
                    return;

                IsBusy = true;
                BusyMessage = "جاري استعادة قاعدة البيانات... يرجى الانتظار وعدم إغلاق البرنامج.";

                var backupFilePath = openFileDialog.FileName;
                
                // Connection to master
                var csb = new SqlConnectionStringBuilder(_dbContext.Database.GetDbConnection().ConnectionString);
                // A database cannot be restored while this connection is using it, so the
                // statements run from master instead.
                csb.InitialCatalog = "master";

                using var sqlConn = new SqlConnection(csb.ConnectionString);
                await sqlConn.OpenAsync();

                var safeDbName = Regex.Replace(dbName, @"[^a-zA-Z0-9_\-]", "");

                // 1. Set to single user
                var singleUserQuery = $"ALTER DATABASE {safeDbName} SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                using (var cmd1 = new SqlCommand(singleUserQuery, sqlConn)) await cmd1.ExecuteNonQueryAsync();

                // 2. Restore
                var restoreQuery = $"RESTORE DATABASE {safeDbName} FROM DISK = @path WITH REPLACE";
                using (var cmd2 = new SqlCommand(restoreQuery, sqlConn))
                {
                    cmd2.Parameters.AddWithValue("@path", backupFilePath);
                    // Allows up to 300 seconds, where the default is 30, because restoring a large
                    // backup can take minutes.
                    cmd2.CommandTimeout = 300;
                    await cmd2.ExecuteNonQueryAsync();
                }

                // 3. Set back to multi-user
                var multiUserQuery = $"ALTER DATABASE {safeDbName} SET MULTI_USER";
                // This must run before the app restarts. Otherwise the database stays in
                // single-user mode and the new process could not connect.
                using (var cmd3 = new SqlCommand(multiUserQuery, sqlConn)) await cmd3.ExecuteNonQueryAsync();

                MessageBox.Show("تمت استعادة النسخة الاحتياطية بنجاح. سيتم إعادة تشغيل البرنامج لتطبيق التغييرات.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                // Restart the app safely
                var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exePath))
                {
                    System.Diagnostics.Process.Start(exePath);
                    System.Windows.Application.Current?.Shutdown();
                }
            }
            catch (Exception)
            {
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                // Recovery attempt
                try
                {
                    var csb = new SqlConnectionStringBuilder(_dbContext.Database.GetDbConnection().ConnectionString);
                    // Reads the catalog from the same connection string the main path used, so it
                    // names the same database.
                    var dbName = csb.InitialCatalog;
                    csb.InitialCatalog = "master";
                    using var sqlConn = new SqlConnection(csb.ConnectionString);
                    await sqlConn.OpenAsync();
                    var safeDbName = Regex.Replace(dbName, @"[^a-zA-Z0-9_\-]", "");
                    var multiUserQuery = $"ALTER DATABASE {safeDbName} SET MULTI_USER";
                    using var cmd = new SqlCommand(multiUserQuery, sqlConn);
                    await cmd.ExecuteNonQueryAsync();
                }
                catch (Exception ex)
                {
                    // A failure here cannot be shown, because the error box has already appeared,
                    // so it is only appended to the log file.
                    ApplicationDataPaths.AppendLog("error_log.txt", $"[Recovery] Failed MULTI_USER: {ex.Message} at {DateTime.Now}\n");
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Exposed as OptimizeDatabaseCommand, which is enabled only for administrators.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task OptimizeDatabaseAsync()
        {
            if (!_currentUserService.IsAdmin)
            {
                MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                IsBusy = true;
                BusyMessage = "جاري تحسين قاعدة البيانات وإعادة بناء الفهارس...";

                // Execute re-indexing for all tables to speed up queries
                var sql = "EXEC sp_MSforeachtable @command1=\"DBCC DBREINDEX ('?', ' ', 80)\"";
                using (var connection = new Microsoft.Data.SqlClient.SqlConnection(_dbContext.Database.GetDbConnection().ConnectionString))
                {
                    await connection.OpenAsync();
                    using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, connection))
                    {
                        cmd.CommandTimeout = 300; // يسمح بوقت كاف للتحسين في قواعد البيانات الكبيرة
                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                MessageBox.Show("تم تحسين قاعدة البيانات وإعادة بناء الفهارس بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception)
            {
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Exposed as ClearCacheCommand with no admin condition, since it affects only this
        /// process.
        /// </summary>
        [RelayCommand]
        private async Task ClearCacheAsync()
        {
            try 
            {
                IsBusy = true;
                BusyMessage = "جاري مسح الذاكرة المؤقتة...";

                // 1. Clear EF Core Tracking Cache
                _dbContext.ChangeTracker.Clear();

                // 2. Clear GC (Garbage Collection)
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);
                GC.WaitForPendingFinalizers();
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);

                // Provide slight delay for visual feedback
                await Task.Delay(500);

                MessageBox.Show("تم مسح الذاكرة المؤقتة وتحرير الموارد العشوائية بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception)
            {
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Exposed as TestConnectionCommand, with no admin condition. Only saving the result is
        /// restricted.
        /// </summary>
        [RelayCommand]
        private async Task TestConnectionAsync()
        {
            try
            {
                IsBusy = true;
                BusyMessage = "جاري فحص الاتصال بالخادم الخارجي...";
                ConnectionTestStatus = "";
                // Resetting the flag first means a failed or incomplete test can never leave a
                // success from an earlier test standing.
                IsConnectionSuccessful = false;

                if (string.IsNullOrWhiteSpace(ServerIp) || string.IsNullOrWhiteSpace(DatabaseName))
                {
                    ConnectionTestStatus = "الرجاء إدخال عنوان الخادم واسم قاعدة البيانات.";
                    // Returning here still runs the finally block, so IsBusy is cleared even when
                    // validation fails.
                    return;
                }

                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = string.IsNullOrWhiteSpace(ServerPort) ? ServerIp : $"{ServerIp},{ServerPort}",
                    InitialCatalog = DatabaseName,
                    UserID = DatabaseUsername,
                    Password = _databasePassword,
                    TrustServerCertificate = true,
                    ConnectTimeout = 5
                };

                using var connection = new SqlConnection(builder.ConnectionString);
                await connection.OpenAsync();
                
                ConnectionTestStatus = "✅ الاتصال ناجح بالخادم.";
                IsConnectionSuccessful = true;
            }
            catch (Exception ex)
            {
                UserErrorMessages.Log(ex, "SystemMaintenance.TestConnection");
                ConnectionTestStatus = "❌ تعذر الاتصال بقاعدة البيانات. تأكد من الإعدادات ثم حاول مجدداً.";
                IsConnectionSuccessful = false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Exposed as SaveConnectionSettingsCommand, which is enabled only for administrators.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task SaveConnectionSettingsAsync()
        {
            if (!_currentUserService.IsAdmin)
            {
                MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only external settings need a successful test. Switching back to local can be saved
            // at any time.
            if (!IsConnectionSuccessful && IsExternalConnection)
            {
                MessageBox.Show("لا يمكنك حفظ الإعدادات قبل أن تنجح عملية فحص الاتصال.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                IsBusy = true;
                BusyMessage = "جاري حفظ إعدادات الاتصال...";

                string settingsPath = ApplicationDataPaths.GetSettingsPath();
                // Settings are saved only into an existing file. A missing file produces an error
                // message and nothing is created.
                if (File.Exists(settingsPath))
                {
                    string newConnectionString;

                    if (IsExternalConnection)
                    {
                        var builder = new SqlConnectionStringBuilder
                        {
                            DataSource = string.IsNullOrWhiteSpace(ServerPort) ? ServerIp : $"{ServerIp},{ServerPort}",
                            InitialCatalog = DatabaseName,
                            UserID = DatabaseUsername,
                            Password = _databasePassword,
                            TrustServerCertificate = true
                        };
                        newConnectionString = builder.ConnectionString;
                    }
                    else
                    {
                        // Local mode takes the connection string from an environment variable when
                        // it is set, and otherwise uses a built-in trusted connection to the
                        // default local instance.
                        newConnectionString = Environment.GetEnvironmentVariable("ZALVOFEN_DB")
                            ?? @"Server=.;Database=ZalvoFenEliteDB;Trusted_Connection=True;TrustServerCertificate=True;";
                    }

                    string json = File.ReadAllText(settingsPath);
                    var node = System.Text.Json.Nodes.JsonNode.Parse(json);
                    // If the file has no ConnectionStrings section, nothing is replaced and the
                    // file is written back with only its formatting changed.
                    if (node != null && node["ConnectionStrings"] != null)
                    {
                        // Store the connection string encrypted so it is not readable in plain text on disk.
                        node["ConnectionStrings"]!["DefaultConnection"] = ConfigurationProtector.Encrypt(newConnectionString);
                    }

                    var options = new JsonSerializerOptions { WriteIndented = true };
                    File.WriteAllText(settingsPath, node?.ToJsonString(options) ?? string.Empty);
                    
                    // The running context keeps its old connection, so the new settings take
                    // effect only after a restart.
                    MessageBox.Show("تم حفظ إعدادات الاتصال بنجاح.\nيرجى إعادة تشغيل البرنامج لتطبيق التغييرات.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("ملف الإعدادات appsettings.json غير موجود.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
            
            await Task.CompletedTask;
        }

        /// <summary>
        /// Exposed as SeedMockDataCommand, which is enabled only for administrators.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task SeedMockDataAsync()
        {
            if (!_currentUserService.IsAdmin)
            {
                MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (MessageBox.Show("تحذير: هذه العملية ستقوم بإضافة بيانات وهمية للتجربة.\nلا تقم بذلك إذا كنت تستخدم البرنامج فعلياً ببيانات حقيقية.\nهل تريد الاستمرار؟", 
                "تأكيد توليد البيانات", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            IsBusy = true;
            BusyMessage = "جاري توليد البيانات...";

            try
            {
                // The command returns a bool. When it is false, no message is shown and only the
                // busy state is cleared.
                var result = await _mediator.Send(new SeedMockDataCommand());
                if (result)
                {
                     MessageBox.Show("تم توليد البيانات بنجاح!", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // UserErrorMessages.From builds the text shown to the user from the exception,
                // tagged with this context name.
                MessageBox.Show(UserErrorMessages.From(ex, "SystemMaintenance.SeedData"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
