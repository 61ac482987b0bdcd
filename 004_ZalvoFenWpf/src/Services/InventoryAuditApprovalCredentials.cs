using System.Security;

namespace ZalvoFen.Wpf.Services;

/// <summary>
/// The approver SQL login and password for one approval; the holder disposes it, which clears the
/// password.
/// </summary>
public sealed class InventoryAuditApprovalCredentials : IDisposable
{
    public InventoryAuditApprovalCredentials(string sqlLogin, SecureString password)
    {
        SqlLogin = sqlLogin;
        Password = password;
    }

    public string SqlLogin { get; }
    public SecureString Password { get; }

    public void Dispose() => Password.Dispose();
}
