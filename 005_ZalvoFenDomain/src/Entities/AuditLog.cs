/*
 * Plain record of one data change: the user, the table, the action, and the old and new values as
 * strings, all defaulting to empty and set freely through public setters.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class AuditLog : BaseEntity
    {
        public string UserId { get; set; } = string.Empty;
        public string TableName { get; set; } = string.Empty;
        public string ActionType { get; set; } = string.Empty; // Insert, Update, Delete
        public string OldValues { get; set; } = string.Empty;
        public string NewValues { get; set; } = string.Empty;
    }
}
