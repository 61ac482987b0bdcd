/*
 * A login account holding a username, a password hash, a role, an active flag and the last login
 * time. Role, status and password changes stamp UpdatedAt.
 */
using System;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Domain.Entities
{
    public class SystemUser : BaseEntity
    {
        // Private constructor for EF Core
        private SystemUser() { }

        public string Username { get; private set; } = null!;
        public string PasswordHash { get; private set; } = null!;
        public UserRole Role { get; private set; }
        public bool IsActive { get; private set; }
        public DateTime? LastLoginDate { get; private set; }

        /// <summary>
        /// New accounts always start active, and the hash is stored as given.
        /// </summary>
        public SystemUser(string username, string passwordHash, UserRole role)
        {
            Username = username;
            PasswordHash = passwordHash;
            Role = role;
            IsActive = true;
        }

        public void UpdateRole(UserRole newRole)
        {
            Role = newRole;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Flips the flag, so calling it twice returns the account to its first state.
        /// </summary>
        public void ToggleStatus()
        {
            IsActive = !IsActive;
            UpdatedAt = DateTime.UtcNow;
        }

        public void ResetPassword(string newHash)
        {
            // Rejects a null, empty or whitespace hash before replacing the old one.
            if (string.IsNullOrWhiteSpace(newHash))
                throw new ArgumentException("Password hash cannot be null or empty.", nameof(newHash));

            PasswordHash = newHash;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateLastLogin()
        {
            // Only sets the login time and leaves UpdatedAt unchanged, so logins do not count as
            // edits.
            LastLoginDate = DateTime.UtcNow;
        }
    }
}
