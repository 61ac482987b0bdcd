using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Infrastructure.Services;

/// <summary>
/// Encrypts sensitive string values at rest using Windows DPAPI
/// (<see cref="ProtectedData"/>) with the <see cref="DataProtectionScope.CurrentUser"/>
/// scope, so only the Windows user account that encrypted the data can decrypt it.
///
/// <para>Values prefixed with the legacy marker "$JE$" cannot be decrypted;
/// <see cref="Decrypt"/> returns an empty string for them and the secret must be
/// re-entered.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public class EncryptionService : IEncryptionService
{
    private const string Prefix = "DPAPI:";
    private const string LegacyPrefix = "$JE$";
    private const DataProtectionScope Scope = DataProtectionScope.CurrentUser;

    public string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return plainText;
        // Values that already carry a prefix pass through unchanged, so encrypting twice is
        // harmless; plain text that happens to start with a prefix is not encrypted.
        if (plainText.StartsWith(Prefix) || plainText.StartsWith(LegacyPrefix))
            return plainText; // already encrypted

        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        // No entropy is supplied, so any process running as the same Windows user can decrypt
        // these values.
        var cipherBytes = ProtectedData.Protect(plainBytes, optionalEntropy: null, scope: Scope);
        return Prefix + Convert.ToBase64String(cipherBytes);
    }

    public string Decrypt(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return cipherText;

        // Text without the magic prefix is plain text (pre-encryption rows).
        if (!cipherText.StartsWith(Prefix))
        {
            if (cipherText.StartsWith(LegacyPrefix))
                return string.Empty; // legacy format — cannot be decrypted, re-enter secret
            return cipherText;
        }

        // Callers receive an empty string, not an exception, for an undecryptable value and must
        // treat empty as "secret missing".
        try
        {
            var cipherBytes = Convert.FromBase64String(cipherText.Substring(Prefix.Length));
            var plainBytes = ProtectedData.Unprotect(cipherBytes, optionalEntropy: null, scope: Scope);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (CryptographicException)
        {
            // Different user / different machine / corrupted blob — treat as missing
            // secret rather than crashing the caller.
            return string.Empty;
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }
}
