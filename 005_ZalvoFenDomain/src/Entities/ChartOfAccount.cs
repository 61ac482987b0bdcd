/*
 * Models one account in a chart of accounts as a tree node: ParentAccountId and ParentAccount
 * point up, and SubAccounts holds children and starts empty. Code, name and type are set at
 * construction. After that, Update changes the name and type, ChangeCode replaces the code and
 * SetVisibility toggles IsHidden, each stamping UpdatedAt. No method changes the parent link after
 * construction.
 */
namespace ZalvoFen.Domain.Entities
{
    using ZalvoFen.Domain.Common;
    using ZalvoFen.Domain.Enums;

    public class ChartOfAccount : BaseEntity
    {
        public string AccountCode { get; private set; }
        public string AccountName { get; private set; }
        public AccountType AccountType { get; private set; }
        public Guid? ParentAccountId { get; private set; }
        public ChartOfAccount? ParentAccount { get; private set; }
        public List<ChartOfAccount> SubAccounts { get; private set; } = new();

        /// <summary>تعطيل الشجرة في واجهة الربط فقط — لا يمنع الترحيل في الخلفية (سجل قديم).</summary>
        public bool IsHidden { get; private set; }

        private ChartOfAccount()
        {
        } // For EF Core

        /// <summary>
        /// Nothing is checked here. Only ChangeCode rejects a null or blank code, so an account can
        /// be created with a blank code but cannot be given one later.
        /// </summary>
        public ChartOfAccount(string accountCode, string accountName, AccountType accountType, Guid? parentAccountId = null)
        {
            AccountCode = accountCode;
            AccountName = accountName;
            AccountType = accountType;
            ParentAccountId = parentAccountId;
        }

        public void Update(string accountName, AccountType accountType)
        {
            AccountName = accountName;
            AccountType = accountType;
            UpdatedAt = DateTime.UtcNow;
        }

        public void ChangeCode(string newCode)
        {
            if (string.IsNullOrWhiteSpace(newCode))
                throw new ArgumentException("Account code is required.", nameof(newCode));
            AccountCode = newCode;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetVisibility(bool hidden)
        {
            IsHidden = hidden;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
