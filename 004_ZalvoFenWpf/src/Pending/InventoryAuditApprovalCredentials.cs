// PENDING (issue 8): placeholder until the real implementation lands.
using System.Security;

namespace ZalvoFen.Wpf.Services;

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
