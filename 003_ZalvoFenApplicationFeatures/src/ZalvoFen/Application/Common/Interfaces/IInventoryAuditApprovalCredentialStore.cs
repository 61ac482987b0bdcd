/*
 * Saves, loads and clears a SQL login with its SecureString password; Load may return null.
 */
using System.Security;

namespace ZalvoFen.Application.Common.Interfaces;

public interface IInventoryAuditApprovalCredentialStore
{
    (string SqlLogin, SecureString Password)? Load();
    void Save(string sqlLogin, SecureString password);
    void Clear();
}
