using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Persistence.MigrationsManagement;

namespace ZalvoFen.Wpf.Helpers;

/// <summary>
/// Pure startup policy shared by WPF and targeted unit tests. It keeps commercial services
/// stopped unless the database schema is verified current, including migration lineage.
/// </summary>
public static class RuntimeDatabaseReadinessPolicy
{
    /// <summary>A verified pending migration may open an explicit administrative upgrade prompt.</summary>
    public static bool CanOfferStartupUpgrade(UpgradeCheckResult result, string? runtimeConnectionString) =>
        result.Status == UpgradeCheckStatus.UpgradeRequired &&
        result.CanPerformAdministrativeUpgrade &&
        DatabaseStartupModeResolver.IsLocalSqlServer(runtimeConnectionString) &&
        result.PendingMigrations.Count > 0 &&
        MigrationCatalog.CanApplyFromStartup(result.PendingMigrations);

    /// <summary>A missing local catalog can only be created from an explicit local administrative startup.</summary>
    public static bool CanOfferStartupCreation(UpgradeCheckResult result, string? runtimeConnectionString) =>
        result.Status == UpgradeCheckStatus.DatabaseNotFound &&
        result.CanPerformAdministrativeUpgrade &&
        DatabaseStartupModeResolver.IsLocalSqlServer(runtimeConnectionString);

    /// <summary>
    /// Commercial startup is allowed once the database is fully current. A pending non-blocking update is
    /// informational and never grants upgrade rights to a daily account.
    /// </summary>
    public static bool AllowsCommercialStartup(UpgradeCheckResult result, string? runtimeConnectionString = null)
    {
        // UpgradeRequired with no pending migrations counts as current. An admin-capable
        // connection is accepted only on local SQL Server, whatever the status.
        return
            (result.Status == UpgradeCheckStatus.UpToDate ||
             (result.Status == UpgradeCheckStatus.UpgradeRequired &&
              result.PendingMigrations.Count == 0)) &&
            (!result.CanPerformAdministrativeUpgrade ||
             DatabaseStartupModeResolver.IsLocalSqlServer(runtimeConnectionString));
    }

    /// <summary>
    /// Called before the application starts hosted services. Returning false means no commercial
    /// service was started and the UI has already reported a blocking, non-empty message.
    /// </summary>
    public static bool TryStartCommercialStartup(
        UpgradeCheckResult result,
        string? runtimeConnectionString,
        Action<string> showBlockingMessage,
        Action shutdown)
    {
        ArgumentNullException.ThrowIfNull(showBlockingMessage);
        ArgumentNullException.ThrowIfNull(shutdown);

        // When this check fails, the message and shutdown callbacks always run, so a false result
        // never comes without a reported reason.
        if (AllowsCommercialStartup(result, runtimeConnectionString))
            return true;

        showBlockingMessage(BlockingMessage(result, runtimeConnectionString));
        shutdown();
        return false;
    }

    public static bool TryStartCommercialStartup(
        UpgradeCheckResult result,
        Action<string> showBlockingMessage,
        Action shutdown) =>
        TryStartCommercialStartup(result, null, showBlockingMessage, shutdown);

    public static string BlockingMessage(UpgradeCheckResult result, string? runtimeConnectionString = null)
    {
        // This case covers a database that is ready but blocked only because admin rights are used
        // against a non-local server; it must be checked before the status switch.
        if (result.Status == UpgradeCheckStatus.UpToDate &&
            result.CanPerformAdministrativeUpgrade &&
            !DatabaseStartupModeResolver.IsLocalSqlServer(runtimeConnectionString))
        {
            return "اتصال قاعدة البيانات بصلاحيات إدارية مسموح فقط عند تشغيل SQL محلي موثوق على هذا الحاسوب. استخدم إعداد اتصال محلي أو هوية محدودة للخادم البعيد.";
        }

        return result.Status switch
        {
            UpgradeCheckStatus.UpgradeRequired =>
                MigrationCatalog.CanApplyFromStartup(result.PendingMigrations)
                    ? "تلزم ترقية قاعدة البيانات قبل التشغيل. افتح البرنامج على حاسوب قاعدة البيانات باستخدام الاتصال الإداري المعتمد للمحل."
                    : "قاعدة البيانات أقدم من مسار التحديث المدعوم. اطلب من المسؤول فحص نسخة قاعدة المحل.",
            UpgradeCheckStatus.UpgradeInProgressByOtherHost =>
                "قاعدة البيانات قيد التحديث، أو توقف تحديث سابق قبل اكتماله. إذا استمرت الرسالة بعد انتهاء التحديث، راجع المسؤول.",
            UpgradeCheckStatus.IncompatibleOlderClient =>
                "إصدار البرنامج غير متوافق مع قاعدة البيانات. حدّث البرنامج قبل المتابعة.",
            UpgradeCheckStatus.PreviousUpgradeFailed =>
                "توجد ترقية سابقة غير مكتملة. أوقفنا التشغيل لحماية البيانات؛ راجع المسؤول.",
            UpgradeCheckStatus.SchemaIncomplete =>
                "بنية قاعدة البيانات الحالية لا تطابق نسخة مدعومة. لم يبدأ التحديث. اطلب من المسؤول مراجعة توافق قاعدة المحل.",
            UpgradeCheckStatus.DatabaseNotFound =>
                $"قاعدة البيانات «{result.DatabaseName}» غير موجودة على الخادم، وحساب SQL الحالي لا يملك صلاحية إنشاء قاعدة بيانات جديدة. راجع مسؤول النظام لإنشاء القاعدة أو منح الصلاحيات.",
            UpgradeCheckStatus.CannotConnect when !string.IsNullOrWhiteSpace(result.Message) => result.Message,
            UpgradeCheckStatus.UpToDate when result.CanPerformAdministrativeUpgrade =>
                "قاعدة البيانات جاهزة. تنبيه: اتصال SQL الحالي يملك صلاحيات إدارية؛ احمِ بيانات الدخول ولا تستخدم ملف الإعدادات على جهاز غير موثوق.",
            _ => "تعذر التحقق من جاهزية قاعدة البيانات. أوقفنا التشغيل والعمليات التجارية لحماية البيانات. تحقق من الاتصال ثم أعد المحاولة."
        };
    }
}
