/*
 * Builds the application configuration from a shipped appsettings.json beside the executable and a
 * per-user copy. Load checks that the shipped file exists and parses as a JSON object, seeds or
 * refreshes the user copy, and passes it to ConfigurationProtector.ProtectSecrets. It then layers
 * both files and decrypts the result, and can insist on a usable SQL connection string. Each
 * failure surfaces as ApplicationSettingsException with an operator-facing message, and the
 * configuration is disposed on any failure after it has been built.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;

namespace ZalvoFen.Wpf.Helpers;

/// <summary>
/// Creates a per-user settings copy on first run and refreshes it from appsettings.json whenever
/// the shipped file is newer than the user copy.
/// </summary>
public sealed class RuntimeApplicationConfiguration : IDisposable
{
    /// <summary>
    /// Set only by Load through the object initializer, because the private constructor takes just
    /// the shared path.
    /// </summary>
    public string UserSettingsPath { get; private init; } = string.Empty;

    private RuntimeApplicationConfiguration(IConfigurationRoot configuration, string settingsPath)
    {
        Configuration = configuration;
        SettingsPath = settingsPath;
    }

    public IConfigurationRoot Configuration { get; }
    /// <summary>
    /// Holds the shipped file's path, not the per-user copy's.
    /// </summary>
    public string SettingsPath { get; }
    public string? this[string key] => Configuration[key];
    public string? GetConnectionString(string name) => Configuration.GetConnectionString(name);

    public void Dispose() => (Configuration as IDisposable)?.Dispose();

    public static RuntimeApplicationConfiguration Load(
        string executableDirectory,
        string? userDataRoot = null,
        bool requireRuntimeConnection = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executableDirectory);
        var applicationDirectory = Path.GetFullPath(executableDirectory);
        var sharedSettingsPath = Path.Combine(applicationDirectory, "appsettings.json");
        // A missing shipped file stops startup before any user data folder is created.
        if (!File.Exists(sharedSettingsPath))
            throw new ApplicationSettingsException(
                "ملف الإعدادات appsettings.json غير موجود بجوار البرنامج (" + applicationDirectory +
                "). أعد نسخ ملف الإعدادات الرسمي بجوار DravoVex.exe ثم أعد التشغيل.");
        ValidateJson(sharedSettingsPath, "ملف الإعدادات العام");

        var userSettingsPath = ApplicationDataPaths.GetSettingsPath(userDataRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(userSettingsPath)!);
        // The user copy is re-seeded when it is absent or when the shipped file has a later UTC
        // write time. Copying with overwrite replaces the whole user file.
        var shouldSeed = !File.Exists(userSettingsPath);
        if (!shouldSeed)
        {
            try
            {
                // Refresh the user-local settings file when the shipped one was written more recently.
                if (File.Exists(sharedSettingsPath) && File.GetLastWriteTimeUtc(sharedSettingsPath) > File.GetLastWriteTimeUtc(userSettingsPath))
                    shouldSeed = true;
            }
            catch
            {
                // If we can't read timestamps, fall back to existing user file.
            }
        }

        if (shouldSeed)
        {
            try
            {
                File.Copy(sharedSettingsPath, userSettingsPath, overwrite: true);
                // Resets attributes on the copy, such as a read-only flag carried over from the
                // shipped file.
                File.SetAttributes(userSettingsPath, FileAttributes.Normal);
            }
            catch (IOException) when (File.Exists(userSettingsPath))
            {
                // Another instance created the user profile first; its copy remains authoritative.
            }
        }

        // This covers both a failed copy and a swallowed race where the file still did not appear.
        if (!File.Exists(userSettingsPath))
            throw new ApplicationSettingsException(
                "تعذر إنشاء إعدادات المحل الخاصة بالمستخدم. تحقق من صلاحية الكتابة إلى مجلد بيانات DravoVex.");
        ValidateJson(userSettingsPath, "إعدادات المحل الخاصة بالمستخدم");

        // Secrets are processed on disk before the file is loaded. Only IO, access and
        // cryptographic failures are converted; other exceptions propagate unchanged.
        try { ConfigurationProtector.ProtectSecrets(userSettingsPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            throw new ApplicationSettingsException(
                "تعذر تأمين إعدادات الاتصال. لم يتم بدء الاتصال بقاعدة البيانات؛ راجع صلاحيات ملفات الإعدادات.",
                ex);
        }

        // Sources added later override earlier keys, so any value in the user copy wins over the
        // shipped one.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(applicationDirectory)
            .AddJsonFile(sharedSettingsPath, optional: false, reloadOnChange: false)
            .AddJsonFile(userSettingsPath, optional: false, reloadOnChange: false)
            .Build();
        // Decryption runs on the built configuration, so every lookup below sees decrypted values.
        ConfigurationProtector.DecryptConfiguration(configuration);
        var connection = configuration.GetConnectionString("DefaultConnection");
        if (requireRuntimeConnection && string.IsNullOrWhiteSpace(connection))
        {
            (configuration as IDisposable)?.Dispose();
            throw new ApplicationSettingsException("إعداد اتصال SQL للمحل غير موجود. أعد إعداد اتصال قاعدة المحل من المسار الرسمي؛ لم يتم استخدام قاعدة افتراضية.");
        }

        if (requireRuntimeConnection)
        {
            try
            {
                var builder = new SqlConnectionStringBuilder(connection);
                // A server name is mandatory, plus either a catalog name or an attached file. A
                // malformed string also makes the SqlConnectionStringBuilder constructor throw
                // ArgumentException, which lands in the same catch.
                if (string.IsNullOrWhiteSpace(builder.DataSource) ||
                    (string.IsNullOrWhiteSpace(builder.InitialCatalog) && string.IsNullOrWhiteSpace(builder.AttachDBFilename)))
                    throw new ArgumentException("Required SQL target is missing.");
            }
            catch (ArgumentException ex)
            {
                (configuration as IDisposable)?.Dispose();
                throw new ApplicationSettingsException("إعداد اتصال SQL غير صالح أو ناقص. راجع اسم خادم وقاعدة بيانات المحل.", ex);
            }
        }

        return new RuntimeApplicationConfiguration(configuration, sharedSettingsPath)
        {
            UserSettingsPath = userSettingsPath
        };
    }

    private static void ValidateJson(string path, string description)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var document = JsonDocument.Parse(stream);
            // A valid JSON array or scalar still fails here, because the configuration layers need
            // a root object.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new JsonException("The JSON root must be an object.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new ApplicationSettingsException(
                description + " appsettings.json مفقود أو تالف. صحح الملف بجوار البرنامج أو استعد نسخة إعداد موثوقة.",
                ex);
        }
    }
}

public sealed class ApplicationSettingsException : InvalidOperationException
{
    public ApplicationSettingsException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}
