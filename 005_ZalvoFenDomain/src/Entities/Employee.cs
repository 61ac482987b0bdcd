/*
 * Holds an employee's login, job and pay details, together with a loan balance and a vacation bank
 * fed by overtime. The loan and overtime methods ignore non-positive amounts. Overtime converts
 * into vacation days, which TakeVacation then draws down.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class Employee : BaseEntity
    {
        public string FullName { get; private set; } = default!;
        public string Username { get; private set; } = default!;
        public string PasswordHash { get; private set; } = default!;

        public string JobRole { get; private set; } = default!;
        public string Phone { get; private set; } = default!;
        public string NationalId { get; private set; } = default!;

        public decimal BaseSalary { get; private set; }
        public bool IsActive { get; private set; } = true;
        public decimal CurrentLoanBalance { get; private set; }

        public decimal AccumulatedExtraHours { get; private set; }
        public int EarnedVacationDays { get; private set; }
        public int UsedVacationDays { get; private set; }

        private Employee() { } // EF Core

        public Employee(
            string fullName, 
            string username, 
            string passwordHash, 
            string jobRole,
            string phone, 
            string nationalId, 
            decimal baseSalary)
        {
            FullName = fullName;
            Username = username;
            PasswordHash = passwordHash;
            JobRole = jobRole;
            Phone = phone;
            NationalId = nationalId;
            BaseSalary = baseSalary;
            IsActive = true;
        }
        
        /// <summary>
        /// In this shorter form, role comes before passwordHash, unlike the longer constructor.
        /// Phone and national ID get placeholder digits, salary is zero, and a blank role gets the
        /// default role text.
        /// </summary>
        public Employee(string fullName, string username, string role, string passwordHash)
        {
            FullName = fullName;
            Username = username;
            PasswordHash = passwordHash;
            JobRole = string.IsNullOrWhiteSpace(role) ? "كاشير المبيعات" : role;
            Phone = "00000000000";
            NationalId = "000000000000";
            BaseSalary = 0m;
            IsActive = true;
        }

        public void AddLoan(decimal amount)
        {
            if (amount <= 0) return;
            CurrentLoanBalance += amount;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SettleLoan(decimal amount)
        {
            if (amount <= 0) return;
            // Overpayment clamps to zero instead of going negative: a balance of 100 settled with
            // 150 ends at 0.
            CurrentLoanBalance -= amount;
            if (CurrentLoanBalance < 0) CurrentLoanBalance = 0;
            UpdatedAt = DateTime.UtcNow;
        }
        
        public void ToggleStatus(bool isActive)
        {
            IsActive = isActive;
            UpdatedAt = DateTime.UtcNow;
        }

        public void AddExtraHours(decimal hours)
        {
            if (hours <= 0) return;
            var totalHours = AccumulatedExtraHours + hours;
            // Every full 7 hours becomes one vacation day and the remainder carries over. For
            // example, 5 accumulated plus 10 new gives 15, so 2 days are added and 1 hour stays.
            var daysToAdd = (int)Math.Floor(totalHours / 7.0m);
            EarnedVacationDays += daysToAdd;
            AccumulatedExtraHours = totalHours % 7.0m;
            UpdatedAt = DateTime.UtcNow;
        }

        public void TakeVacation(int days)
        {
            if (days <= 0) return;
            // The available balance is earned minus used. With 3 earned and 1 used, asking for 3
            // throws and asking for 2 succeeds.
            if (days > (EarnedVacationDays - UsedVacationDays))
                throw new InvalidOperationException("رصيد الإجازات غير كافٍ لتسجيل هذه الإجازة.");
            UsedVacationDays += days;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
