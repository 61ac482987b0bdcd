/*
 * A supplier's name, phone and address, set at creation and replaced together by UpdateInfo, which
 * also stamps UpdatedAt.
 */
using System;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class Supplier : BaseEntity
    {
        // Private constructor for EF Core
        private Supplier() { }

        public string Name { get; private set; } = null!;
        public string Phone { get; private set; } = null!;
        public string Address { get; private set; } = null!;

        /// <summary>
        /// The address defaults to an empty string when it is left out.
        /// </summary>
        public Supplier(string name, string phone, string address = "")
        {
            Name = name;
            Phone = phone;
            Address = address;
        }

        public void UpdateInfo(string name, string phone, string address)
        {
            Name = name;
            Phone = phone;
            Address = address;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
