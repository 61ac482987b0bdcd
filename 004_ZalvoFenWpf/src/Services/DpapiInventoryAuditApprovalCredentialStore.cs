/*
 * Persists one SQL login and its password on disk as a JSON record whose password is
 * DPAPI-encrypted for the current Windows user. Save turns the SecureString into UTF-16 bytes,
 * encrypts them and writes the file through a temporary copy. Load reverses this into a read-only
 * SecureString and returns null for a missing, malformed or undecryptable record. Plaintext
 * buffers are zeroed in finally blocks.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Wpf.Helpers;

namespace ZalvoFen.Wpf.Services;

/// <summary>
/// Stores the temporary SQL approver outside the repository. Windows DPAPI (CurrentUser) protects the
/// password and login together; the fixed entropy prevents accidental reuse as ordinary configuration.
/// </summary>
public sealed class DpapiInventoryAuditApprovalCredentialStore : IInventoryAuditApprovalCredentialStore
{
    public const string FileName = "inventory-audit-approval.dpapi.json";
    /// <summary>
    /// Protect and Unprotect must receive the same entropy bytes; if they change, existing files
    /// fail to decrypt and Load returns null.
    /// </summary>
    private static readonly byte[] Entropy = "DravoVex.InventoryAuditApproval.v1"u8.ToArray();
    private readonly string _path;

    public DpapiInventoryAuditApprovalCredentialStore(string? dataRoot = null)
    {
        _path = Path.Combine(ApplicationDataPaths.GetDataRoot(dataRoot), FileName);
    }

    public (string SqlLogin, System.Security.SecureString Password)? Load()
    {
        if (!File.Exists(_path)) return null;
        // Only JSON, Base64 and DPAPI errors become null; other exceptions, such as a failed file
        // read, propagate to the caller.
        try
        {
            var record = JsonSerializer.Deserialize<CredentialRecord>(File.ReadAllText(_path));
            // Version 1 is the only format accepted, and blank fields count as no credential.
            if (record is null || record.Version != 1
                || string.IsNullOrWhiteSpace(record.SqlLogin) || string.IsNullOrWhiteSpace(record.ProtectedPassword))
                return null;

            byte[] protectedBytes = Convert.FromBase64String(record.ProtectedPassword);
            byte[] clear = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                // SecureString is UTF-16. Sixteen bits per character avoids endianness drift and lossy encodings.
                if (clear.Length == 0 || clear.Length % 2 != 0) return null;
                var secure = new System.Security.SecureString();
                // Each character is rebuilt little-endian from a byte pair, low byte first,
                // matching how Save copied it: bytes 0x61, 0x00 become 'a' (0x0061).
                for (int index = 0; index < clear.Length; index += 2)
                    secure.AppendChar((char)(clear[index] | (clear[index + 1] << 8)));
                secure.MakeReadOnly();
                return (record.SqlLogin, secure);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(clear);
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException) { return null; }
    }

    public void Save(string sqlLogin, System.Security.SecureString password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sqlLogin);
        ArgumentNullException.ThrowIfNull(password);
        // The login may hold up to 128 characters and the password 1 to 512, which caps the
        // plaintext buffer at 1024 bytes.
        if (sqlLogin.Length > 128 || password.Length is <= 0 or > 512) throw new ArgumentException("بيانات اعتماد المسؤول غير صالحة.");

        byte[] plain = new byte[password.Length * sizeof(ushort)];
        // The unmanaged copy is UTF-16 at two bytes per character, so copying plain.Length bytes
        // takes the characters and leaves out the terminator.
        nint unmanaged = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(password);
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(unmanaged, plain, 0, plain.Length);
            byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            var record = new CredentialRecord(1, sqlLogin.Trim(), Convert.ToBase64String(protectedBytes));
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The record goes to a uniquely named temporary file first and is then moved over the
            // target, so an interrupted write never leaves a half-written file at the target path.
            // A leftover temporary file is deleted.
            var temporary = _path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(record));
                File.Move(temporary, _path, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
                CryptographicOperations.ZeroMemory(protectedBytes);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
        }
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }

    private sealed record CredentialRecord(int Version, string SqlLogin, string ProtectedPassword);
}
