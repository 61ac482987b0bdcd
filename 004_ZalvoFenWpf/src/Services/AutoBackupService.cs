using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Persistence.Data;
using ZalvoFen.Wpf.Helpers;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Data;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZalvoFen.Wpf.Services
{
    /// <summary>
    /// إعدادات النسخ الاحتياطي التلقائي المخزّنة في <c>auto_backup.json</c> بجذر البيانات الثابت.
    /// الملف يعيش خارج نظام الملفات الافتراضي MSIX ويُسجَّل بالمسار المطلق لئلا تضيع قيم
    /// "آخر نسخة" عند إعادة تثبيت نسخة مختلفة الرقم.
    /// </summary>
    public sealed class AutoBackupSettings
    {
        /// <summary>مجلد الحفظ. فارغ = <see cref="AutoBackupService.TargetFolder"/> الافتراضي.</summary>
        public string? Folder { get; set; }

        /// <summary>نتيجة آخر محاولة نسخ تلقائي ("✅ ... — الملف" أو "❌ ...").</summary>
        public string? LastResult { get; set; }

        public static string FilePath(string? root = null) =>
            Path.Combine(ApplicationDataPaths.GetDataRoot(root), "auto_backup.json");

        /// <summary>
        /// Serializes Load and Save within this process, so a save never interleaves with a read of
        /// the same file.
        /// </summary>
        private static readonly object Gate = new();

        public static AutoBackupSettings Load(string? root = null)
        {
            lock (Gate)
            {
                try
                {
                    var path = FilePath(root);
                    if (File.Exists(path))
                        return JsonSerializer.Deserialize<AutoBackupSettings>(File.ReadAllText(path)) ?? new AutoBackupSettings();
                }
                catch { }
                return new AutoBackupSettings();
            }
        }

        public void Save(string? root = null)
        {
            lock (Gate)
            {
                var path = FilePath(root);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Save has no catch, so IO errors reach the caller; RecordResult swallows them.
                File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }

    public class AutoBackupService : IAutoBackupService
    {
        /// <summary>سبب النسخة (جزء من اسم الملف).</summary>
        public const string ReasonStartup = "تشغيل";
        public const string ReasonExit = "اغلاق";
        public const string ReasonManual = "يدوي";

        /// <summary>نسخ تلقائية (تشغيل/إغلاق) أقدم من هذا العدد من الأيام تُحذف بعد كل نسخة.</summary>
        public const int KeepDays = 30;

        private readonly ZalvoFenDbContext _dbContext;

        public AutoBackupService(IDbContextFactory<ZalvoFenDbContext> contextFactory)
        {
            // One context for the service's lifetime; it is used only for the database name and
            // connection string.
            _dbContext = contextFactory.CreateDbContext();
        }

        /// <summary>المجلد النشط: إعداد المستخدم أولاً، وإلا المجلد الدائم خارج MSIX.</summary>
        public static string TargetFolder(AutoBackupSettings settings)
        {
            // A whitespace-only folder counts as unset.
            if (!string.IsNullOrWhiteSpace(settings.Folder)) return settings.Folder!;
            return ApplicationDataPaths.GetAutomaticBackupDirectory();
        }

        /// <summary>
        /// اسم ملف نسخة بصيغة مقروءة:
        /// <c>&lt;قاعدة&gt;_2026-07-11_09-30-00_تشغيل.bak</c>. الرمز <c>-</c> في الوقت
        /// (لا <c>:</c>) لأن النقطتين غير صالحتين في أسماء ملفات Windows.
        /// </summary>
        public static string BackupFileName(string dbName, DateTime at, string reason) =>
            $"{SafeName(dbName)}_{at:yyyy-MM-dd_HH-mm-ss}_{reason}.bak";

        /// <summary>
        /// هل الملف واحد من النسخ التلقائية الخاصة بهذه القاعدة؟ يطابق قوالب الأنماط
        /// القديمة والجديدة من <b>اسم القاعدة الحالي فقط</b> — نسخ الأنظمة الأخرى
        /// (قواعد مختلفة) لا تُلمس. لا يطابق النسخ اليدوية.
        /// </summary>
        public static bool IsAutomaticBackup(string fileName, string dbName)
        {
            // The name is escaped so dots and other regex characters match literally. Any reason
            // text without a dot matches the current pattern except ReasonManual, so manual
            // copies in this folder are never pruned.
            var db = Regex.Escape(SafeName(dbName));
            // <قاعدة>_YYYY-MM-DD_HH-MM-SS_<سبب>.bak
            var current = Regex.IsMatch(fileName,
                "^" + db + "_\\d{4}-\\d{2}-\\d{2}_\\d{2}-\\d{2}-\\d{2}_(?!" + Regex.Escape(ReasonManual) + "\\.bak$)[^.]+\\.bak$",
                RegexOptions.IgnoreCase);
            // <قاعدة>_AutoBackup_YYYYMMDD_HHMMSS.bak
            var legacy = Regex.IsMatch(fileName,
                "^" + db + "_AutoBackup_\\d{8}_\\d{6}\\.bak$",
                RegexOptions.IgnoreCase);
            return current || legacy;
        }

        /// <summary>
        /// يحذف نسخ هذه القاعدة التلقائية الأقدم من <see cref="KeepDays"/> يوم من المجلد.
        /// يُرجع عدد الملفات المحذوفة.
        /// </summary>
        public static int DeleteOldBackups(string folder, string dbName, DateTime now)
        {
            int deleted = 0;
            if (!Directory.Exists(folder)) return 0;

            foreach (var f in new DirectoryInfo(folder).GetFiles("*.bak"))
            {
                // Age comes from LastWriteTime, not from the timestamp in the name. With KeepDays
                // 30, a file written 31 days before now is deleted and one written 29 days before
                // is kept.
                if (f.LastWriteTime >= now.AddDays(-KeepDays)) continue;
                if (!IsAutomaticBackup(f.Name, dbName)) continue;
                try
                {
                    // A file that cannot be deleted is logged and skipped, and it is not counted.
                    f.Delete();
                    deleted++;
                }
                catch (Exception ex)
                {
                    ApplicationDataPaths.AppendLog("auto_backup_error.txt",
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Cleanup failed: {f.Name}: {ex.Message}\n");
                }
            }
            return deleted;
        }

        // ─── النسخة عند الإغلاق (صامتة، لا تعثر الإغلاق) ─────────────────────
        public async Task ExecuteSilentBackupAsync()
        {
            try
            {
                // Exit must not be blocked, so the failure is dropped here; it is already logged
                // and recorded.
                await BackupNowAsync(ReasonExit);
            }
            catch
            {
                // الخطأ مسجَّل داخل BackupNowAsync (auto_backup_error.txt + إعدادات)
            }
        }

        /// <summary>
        /// ينسخ القاعدة الآن إلى المجلد المعتمد باسم واضح، ثم يحذف (بعد النجاح) النسخ
        /// التلقائية لهذه القاعدة الأقدم من 30 يوم. أي فشل يُسجَّل في
        /// <c>auto_backup_error.txt</c> وفي <c>auto_backup.json</c> (آخر نسخة) ثم يُعاد الخطأ.
        /// </summary>
        public async Task<string> BackupNowAsync(string reason)
        {
            var settings = AutoBackupSettings.Load();
            var folder = TargetFolder(settings);
            var dbName = _dbContext.Database.GetDbConnection().Database;

            try
            {
                Directory.CreateDirectory(folder);
                // The name has second resolution, so two backups with the same reason in one
                // second share a path. FORMAT, INIT then overwrite the first.
                var backupFileName = BackupFileName(dbName, DateTime.Now, reason);
                var backupFilePath = Path.Combine(folder, backupFileName);

                using (var sqlConn = new SqlConnection(_dbContext.Database.GetConnectionString()))
                {
                    await sqlConn.OpenAsync();
                    // [dbName] + COPY_ONLY: النسخة لا تُكسر سلاسل النسخ الاحتياطي لمن يستخدمها
                    var sql = "BACKUP DATABASE [" + dbName.Replace("]", "]]") +
                              "] TO DISK = @path WITH COPY_ONLY, FORMAT, INIT, NAME = 'Auto Backup of DravoVex'";
                    // The path goes as a parameter, but the database name cannot. That is why the
                    // name is bracket-quoted with any ] doubled.
                    using (var cmd = new SqlCommand(sql, sqlConn))
                    {
                        cmd.Parameters.Add(new SqlParameter("@path", SqlDbType.NVarChar, 4000) { Value = backupFilePath });
                        // 600 seconds (10 minutes) instead of the 30-second default, since large
                        // databases take longer to back up.
                        cmd.CommandTimeout = 600;
                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                // التنظيف بعد نجاح النسخة فقط (لا يُمس شيء عند فشل السابقة)
                DeleteOldBackups(folder, dbName, DateTime.Now);

                // Written only after the backup and cleanup both succeeded.
                RecordResult($"✅ آخر نسخة تلقائية ({reason}): {DateTime.Now:yyyy-MM-dd HH:mm} — {Path.GetFileName(backupFilePath)}");
                return backupFilePath;
            }
            catch (Exception ex)
            {
                ApplicationDataPaths.AppendLog("auto_backup_error.txt",
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Backup ({reason}) to '{folder}' failed: {ex.Message}\n");
                RecordResult($"❌ فشلت النسخة التلقائية ({reason}) بتاريخ {DateTime.Now:yyyy-MM-dd HH:mm}: {ex.Message}");
                // Rethrown so interactive callers see the failure; only ExecuteSilentBackupAsync
                // suppresses it.
                throw;
            }
        }

        private static void RecordResult(string result)
        {
            try
            {
                // Settings are reloaded rather than reused, so a Folder changed during the backup
                // is not overwritten. Errors are swallowed so a settings write cannot replace the
                // backup's own exception.
                var settings = AutoBackupSettings.Load();
                settings.LastResult = result;
                settings.Save();
            }
            catch { }
        }

        /// <summary>
        /// Removes invalid file-name characters; "a:b" gives "ab". The file name and the pruning
        /// pattern both use this, so they always agree.
        /// </summary>
        private static string SafeName(string dbName)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return string.Concat(dbName.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
