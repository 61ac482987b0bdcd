namespace ZalvoFen.Domain.Audit;

/// <summary>
/// Marks an entity whose changes are tracked for the audit trail.
/// </summary>
public interface ITrackableEntity
{
}
