/*
 * Works out where settings, logs and backups are stored, seeds a per-user settings file from the
 * copy beside the executable, and encrypts or decrypts its secret values with Windows DPAPI. For
 * the data root, a root passed by the caller wins over the environment variable, and the variable
 * wins over roaming AppData. Logs go to local AppData only when neither override is set.
 * EnsureSettingsFile calls ProtectSecrets right after copying, so the stored connection string and
 * JWT key become prefixed ciphertext; DecryptConfiguration must then run on the loaded
 * configuration before those keys are read. DatabaseStartupModeResolver chooses runtime or
 * administrative-upgrade mode from the command line and picks the connection string and upgrade
 * runner for that mode, taking an elevated connection only from a machine-wide admin file whose
 * permissions pass a check.
 */
using Microsoft.Extensions.Configuration;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;

namespace ZalvoFen.Wpf.Helpers;

public static class ApplicationDataPaths
{
    /// <summary>
    /// Setting this environment variable moves the whole data root, and it also sends logs under
    /// that root instead of local AppData.
    /// </summary>
    public const string DataRootEnvironmentVariable = "ROYALERP_DATA_ROOT";

    /// <summary>
    /// Returns an absolute path built from the first non-blank value among explicitRoot, the
    /// environment variable, and roaming AppData plus the product folder. Whitespace-only values
    /// count as unset. GetFullPath resolves a relative override against the current directory, so
    /// the same relative value can point elsewhere if the working directory changes.
    /// </summary>
    public static string GetDataRoot(string? explicitRoot = null)
    {
        string root = explicitRoot;
        if (string.IsNullOrWhiteSpace(root))
            root = Environment.GetEnvironmentVariable(DataRootEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(root))
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoyalERP");
        return Path.GetFullPath(root);
    }

    public static string GetSettingsPath(string? explicitRoot = null)
        => Path.Combine(GetDataRoot(explicitRoot), "appsettings.json");

    /// <summary>
    /// With no override, logs go to local (non-roaming) AppData. Any override sends them to a Logs
    /// folder under the data root instead. Path.GetFileName keeps only the last segment of
    /// fileName, so a legacy full path such as C:\old\startup.log is written as startup.log in the
    /// current log folder.
    /// </summary>
    public static string GetLogPath(string fileName, string? explicitRoot = null)
    {
        // A blank name throws here; AppendLog catches and discards that exception.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        return Path.Combine(string.IsNullOrWhiteSpace(explicitRoot)
            && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(DataRootEnvironmentVariable))
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoyalERP", "Logs")
            : Path.Combine(GetDataRoot(explicitRoot), "Logs"), Path.GetFileName(fileName));
    }

    /// <summary>
    /// Returns the per-user settings path and creates its folder first. An existing file is
    /// returned untouched, so edits made there survive restarts and the executable's copy acts only
    /// as a seed. When no file exists yet, the copy beside the executable is required, and a
    /// FileNotFoundException naming the target path is thrown if it is absent.
    /// </summary>
    public static string EnsureSettingsFile(string executableDirectory, string? explicitRoot = null)
    {
        string target = GetSettingsPath(explicitRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (File.Exists(target)) return target;

        string source = Path.Combine(Path.GetFullPath(executableDirectory), "appsettings.json");
        if (!File.Exists(source))
            throw new FileNotFoundException("إعدادات المحل غير موجودة. استخدم إعداد الاتصال الرسمي ثم أعد تشغيل Royal ERP.", target);

        // With overwrite set to false, Copy throws instead of replacing a file that appeared after
        // the existence check. The copy is encrypted in place at once so plaintext secrets do not
        // stay in the user folder.
        File.Copy(source, target, false);
        ConfigurationProtector.ProtectSecrets(target);
        return target;
    }

    /// <summary>
    /// This ProgramData location ignores both explicitRoot and the environment variable.
    /// </summary>
    public static string GetAutomaticBackupDirectory()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RoyalERP", "AutoBackups");

    /// <summary>
    /// Appending is best-effort: any failure, including a blank name or an unwritable folder, is
    /// discarded. The directory is created on every call so the first write works on a fresh
    /// machine.
    /// </summary>
    public static void AppendLog(string fileNameOrLegacyPath, string contents, string? explicitRoot = null)
    {
        try
        {
            string target = GetLogPath(fileNameOrLegacyPath, explicitRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.AppendAllText(target, contents);
        }
        catch
        {
            // Diagnostics must never prevent startup, database upgrade, or backup reporting.
        }
    }
}

/// <summary>
/// Encrypts and decrypts the two secret settings with DPAPI in CurrentUser scope, so a value can
/// only be unprotected under the same Windows user profile. The DPAPI: prefix marks a value as
/// already encrypted.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ConfigurationProtector
{
    private const string Prefix = "DPAPI:";

    /// <summary>
    /// Rewrites the file only when ConnectionStrings:DefaultConnection or JwtSettings:SecretKey
    /// holds a non-empty value without the prefix. Prefixed values are left alone, so repeated
    /// calls never double-encrypt. A missing file or a JSON null root does nothing. Invalid JSON
    /// throws from Parse, and GetValue&lt;string&gt; throws if either key holds a non-string value.
    /// Saving re-indents the whole document.
    /// </summary>
    public static void ProtectSecrets(string appSettingsPath)
    {
        if (!File.Exists(appSettingsPath)) return;
        var root = JsonNode.Parse(File.ReadAllText(appSettingsPath));
        if (root is null) return;

        bool changed = false;
        var connection = root["ConnectionStrings"]?["DefaultConnection"];
        if (connection is not null)
        {
            string value = connection.GetValue<string>();
            if (!string.IsNullOrEmpty(value) && !value.StartsWith(Prefix))
            {
                root["ConnectionStrings"]!["DefaultConnection"] = Encrypt(value);
                changed = true;
            }
        }

        var secret = root["JwtSettings"]?["SecretKey"];
        if (secret is not null)
        {
            string value = secret.GetValue<string>();
            if (!string.IsNullOrEmpty(value) && !value.StartsWith(Prefix))
            {
                root["JwtSettings"]!["SecretKey"] = Encrypt(value);
                changed = true;
            }
        }

        if (changed)
            File.WriteAllText(appSettingsPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Returns the prefix followed by the Base64 of the DPAPI blob. No optional entropy is passed,
    /// so Decrypt must also pass null.
    /// </summary>
    public static string Encrypt(string plainText)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(plainText);
        byte[] encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(encrypted);
    }

    /// <summary>
    /// Input without the prefix comes back unchanged, so plain values pass straight through. A
    /// corrupt Base64 tail, or a blob that this user profile cannot unprotect, returns an empty
    /// string instead of throwing.
    /// </summary>
    public static string Decrypt(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText) || !cipherText.StartsWith(Prefix)) return cipherText;
        try
        {
            byte[] encrypted = Convert.FromBase64String(cipherText.Substring(Prefix.Length));
            byte[] bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Replaces the prefixed values only inside the in-memory configuration; the file on disk keeps
    /// the ciphertext. Call this after the configuration is built and before anything reads these
    /// two keys.
    /// </summary>
    public static void DecryptConfiguration(IConfigurationRoot configuration)
    {
        string? connection = configuration["ConnectionStrings:DefaultConnection"];
        if (connection is not null && connection.StartsWith(Prefix))
            configuration["ConnectionStrings:DefaultConnection"] = Decrypt(connection);

        string? secret = configuration["JwtSettings:SecretKey"];
        if (secret is not null && secret.StartsWith(Prefix))
            configuration["JwtSettings:SecretKey"] = Decrypt(secret);
    }
}

/// <summary>
/// Decides how startup treats the database: normal runtime, or an administrative upgrade requested
/// by a command-line flag.
/// </summary>
public static class DatabaseStartupModeResolver
{
    public const string AdministrativeUpgradeArgument = "--database-upgrade";

    /// <summary>
    /// Matches any argument exactly, ignoring case, so --DATABASE-UPGRADE counts but
    /// --database-upgrade=1 does not.
    /// </summary>
    public static DatabaseStartupMode Resolve(IEnumerable<string> arguments)
        => arguments.Any(argument => string.Equals(argument, AdministrativeUpgradeArgument, StringComparison.OrdinalIgnoreCase))
            ? DatabaseStartupMode.AdministrativeUpgrade
            : DatabaseStartupMode.Runtime;

    public static bool ShouldRunAdministrativeUpgrade(DatabaseStartupMode mode)
        => mode == DatabaseStartupMode.AdministrativeUpgrade;

    /// <summary>
    /// Only upgrade mode gets the administrative runner itself; runtime mode gets it wrapped in
    /// RuntimeReadinessOnlyUpgradeRunner. A null runner throws in either mode.
    /// </summary>
    public static Application.Common.Interfaces.ISafeDatabaseUpgradeRunner CreateUpgradeRunner(
        DatabaseStartupMode mode,
        Application.Common.Interfaces.ISafeDatabaseUpgradeRunner administrativeRunner)
    {
        ArgumentNullException.ThrowIfNull(administrativeRunner);
        return mode == DatabaseStartupMode.AdministrativeUpgrade
            ? administrativeRunner
            : new RuntimeReadinessOnlyUpgradeRunner(administrativeRunner);
    }

    /// <summary>
    /// Runtime mode reads DefaultConnection, and upgrade mode prefers the migration connection. The
    /// result always goes through Decrypt: null becomes an empty string, a prefixed value is
    /// decrypted, and a plain value passes unchanged. Callers therefore get an empty string rather
    /// than null when nothing is found.
    /// </summary>
    public static string? ResolveConnectionString(
        DatabaseStartupMode mode,
        IConfiguration runtimeConfiguration,
        Func<string?> loadMigrationConnectionString)
    {
        ArgumentNullException.ThrowIfNull(runtimeConfiguration);
        ArgumentNullException.ThrowIfNull(loadMigrationConnectionString);
        string? connectionString = mode switch
        {
            DatabaseStartupMode.Runtime => runtimeConfiguration.GetConnectionString("DefaultConnection"),
            DatabaseStartupMode.AdministrativeUpgrade => ResolveAdministrativeConnection(runtimeConfiguration, loadMigrationConnectionString),
            _ => null
        };
        return ConfigurationProtector.Decrypt(connectionString ?? string.Empty);
    }

    /// <summary>
    /// The loader is tried first. Only when it returns nothing does the runtime DefaultConnection
    /// qualify, and then only if it points at the local machine; any other case returns null.
    /// </summary>
    private static string? ResolveAdministrativeConnection(IConfiguration runtimeConfiguration, Func<string?> loadMigrationConnectionString)
    {
        string? elevatedConnectionString = loadMigrationConnectionString();
        if (!string.IsNullOrWhiteSpace(elevatedConnectionString)) return elevatedConnectionString;
        string? localConnectionString = runtimeConfiguration.GetConnectionString("DefaultConnection");
        return IsLocalSqlServer(localConnectionString) ? localConnectionString : null;
    }

    /// <summary>
    /// Parses Data Source, strips an optional tcp:, np: or lpc: prefix, and keeps the host before
    /// any instance name or port. For example, tcp:localhost\SQLEXPRESS,1433 gives localhost and
    /// returns true, while (localdb)\MSSQLLocalDB returns true early. Square brackets are trimmed
    /// so that [::1] matches ::1. A string the builder cannot parse returns false.
    /// </summary>
    internal static bool IsLocalSqlServer(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString)) return false;
        try
        {
            string dataSource = new SqlConnectionStringBuilder(connectionString).DataSource.Trim();
            if (dataSource.StartsWith(@"(localdb)\", StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string protocol in new[] { "tcp:", "np:", "lpc:" })
            {
                if (dataSource.StartsWith(protocol, StringComparison.OrdinalIgnoreCase))
                {
                    dataSource = dataSource[protocol.Length..];
                    break;
                }
            }
            string server = dataSource.Split(['\\', ','])[0].Trim().Trim('[', ']');
            return server is "." or "(local)" or "localhost" or "127.0.0.1" or "::1"
                || string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static string GetAdministrativeConfigurationPath(string commonApplicationDataPath)
        => Path.Combine(commonApplicationDataPath, "RoyalERP", "database-admin.json");

    /// <summary>
    /// Returns null when the file is absent. The permission check runs before the file is read, so
    /// a file that fails it throws UnauthorizedAccessException and is never used. A blank
    /// MigrationConnection gives null. Any other value goes through Decrypt, so it may be stored as
    /// plain text or with the DPAPI prefix.
    /// </summary>
    public static string? LoadMigrationConnectionString(string path)
    {
        if (!File.Exists(path)) return null;
        EnsureAdministrativeSettingsPathIsProtected(path);
        IConfigurationRoot configuration = new ConfigurationBuilder()
            .AddJsonFile(path, optional: false, reloadOnChange: false)
            .Build();
        try
        {
            string? protectedConnectionString = configuration.GetConnectionString("MigrationConnection");
            return string.IsNullOrWhiteSpace(protectedConnectionString) ? null : ConfigurationProtector.Decrypt(protectedConnectionString);
        }
        finally
        {
            (configuration as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Rejects the file if it or its parent folder is a reparse point. It also rejects them if
    /// Everyone, Authenticated Users or built-in Users hold an Allow rule granting any write,
    /// delete, permission-change or ownership right.
    /// </summary>
    private static void EnsureAdministrativeSettingsPathIsProtected(string path)
    {
        var broadSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            new SecurityIdentifier(WellKnownSidType.WorldSid, null).Value,
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null).Value,
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).Value
        };
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException("ملف إعداد الترقية الإدارية لا يجوز أن يكون رابطاً أو ملفاً معاد التوجيه.");

        FileSecurity fileSecurity = new FileInfo(path).GetAccessControl(AccessControlSections.Access);
        const FileSystemRights prohibitedRights = FileSystemRights.WriteData
            | FileSystemRights.AppendData
            | FileSystemRights.Delete
            | FileSystemRights.ChangePermissions
            | FileSystemRights.TakeOwnership;
        EnsureNoBroadAllow(fileSecurity, broadSids, prohibitedRights, "ملف إعداد الترقية الإدارية متاح لمجموعة مستخدمين عامة.");

        string? directoryPath = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directoryPath) && Directory.Exists(directoryPath))
        {
            if ((File.GetAttributes(directoryPath) & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("مجلد إعداد الترقية الإدارية لا يجوز أن يكون رابطاً أو مساراً معاد التوجيه.");
            DirectorySecurity directorySecurity = new DirectoryInfo(directoryPath).GetAccessControl(AccessControlSections.Access);
            // The folder list also includes create and child-delete rights, which stop these
            // groups from adding files to the folder or removing files from it.
            FileSystemRights directoryProhibitedRights = FileSystemRights.CreateFiles
                | FileSystemRights.CreateDirectories
                | FileSystemRights.WriteData
                | FileSystemRights.AppendData
                | FileSystemRights.Delete
                | FileSystemRights.DeleteSubdirectoriesAndFiles
                | FileSystemRights.ChangePermissions
                | FileSystemRights.TakeOwnership;
            EnsureNoBroadAllow(directorySecurity, broadSids, directoryProhibitedRights, "مجلد إعداد الترقية الإدارية قابل للتعديل من مجموعة مستخدمين عامة.");
        }
    }

    /// <summary>
    /// Throws on the first Allow rule whose SID is in the broad set and whose rights share any bit
    /// with prohibitedRights. Inherited rules are included, while Deny rules and other identities
    /// are skipped. Rules are read as SecurityIdentifier, so matching uses SID values rather than
    /// localized group names.
    /// </summary>
    private static void EnsureNoBroadAllow(FileSystemSecurity security, HashSet<string> broadSids, FileSystemRights prohibitedRights, string message)
    {
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow) continue;
            if (rule.IdentityReference is SecurityIdentifier sid && broadSids.Contains(sid.Value) && (rule.FileSystemRights & prohibitedRights) != 0)
                throw new UnauthorizedAccessException(message);
        }
    }
}
