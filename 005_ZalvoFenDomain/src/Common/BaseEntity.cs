/*
 * Abstract base for every entity: each instance gets a new Guid key, a UTC creation time, an
 * optional update time, a soft-delete flag and a row-version byte array.
 */
using System;

namespace ZalvoFen.Domain.Common
{
    public abstract class BaseEntity
    {
        public Guid Id { get; protected set; } = Guid.NewGuid();
        public DateTime CreatedAt { get; private set; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; protected set; }
        public bool IsDeleted { get; protected set; }

        public byte[] RowVersion { get; private set; } = Array.Empty<byte>();

        /// <summary>
        /// Marks the entity deleted and stamps UpdatedAt; nothing is removed.
        /// </summary>
        public void SoftDelete()
        {
            IsDeleted = true;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
