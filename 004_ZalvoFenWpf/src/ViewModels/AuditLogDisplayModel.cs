/*
 * Plain data holder for one audit entry: user, table, action type, old and new values as strings,
 * and creation time.
 */
namespace ZalvoFen.Wpf.ViewModels;

public class AuditLogDisplayModel
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string ActionType { get; set; } = string.Empty;
    public string OldValues { get; set; } = string.Empty;
    public string NewValues { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
