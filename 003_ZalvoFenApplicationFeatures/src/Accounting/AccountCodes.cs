namespace ZalvoFen.Application.Features.Accounting;

/// <summary>
/// Centralized account code constants for the accounting chart of accounts.
/// Single source of truth — all event handlers reference these codes, never hardcoded strings.
/// </summary>
public static class AccountCodes
{
    // ═══════════════════════════════════ ASSETS (1xxx)
    public const string Cash = "1100";
    /// <summary>
    /// The first digit groups codes: 1 assets, 2 liabilities, 3 equity, 4 revenue, 5 expenses, 9
    /// off-balance custody.
    /// </summary>
    public const string CashierDrawer = "1101";
    public const string BankAccount = "1102";
    public const string AccountsReceivable = "1200";
    public const string GoldInventory = "1300";
    public const string ScrapGoldInventory = "1310";

    // ═══════════════════════════════════ LIABILITIES (2xxx)
    public const string AccountsPayable = "2100";
    public const string VATPayable = "2200";

    // ═══════════════════════════════════ EQUITY (3xxx)
    public const string Capital = "3100";

    // ═══════════════════════════════════ REVENUE (4xxx)
    public const string SalesRevenue = "4100";
    public const string SalesReturns = "4101";
    public const string LaborRevenue = "4200";
    public const string OtherRevenue = "4300";
    public const string RepairRevenue = "4301";

    // ═══════════════════════════════════ EXPENSES (5xxx)
    public const string CostOfGoodsSold = "5100";
    public const string PurchaseReturns = "5101";
    public const string OperatingExpenses = "5200";
    public const string ManufacturingWaste = "5300";
    /// <summary>
    /// This code may still appear in earlier journal entries, so removing it would leave those
    /// entries without a matching constant.
    /// </summary>
    public const string SalesDiscount = "5400";     // ⚙️ DEPRECATED: Discounts are now direct C/R adjustments on Sales Revenue. Code retained for backward-compatibility with pre-migration journal entries.
    public const string ManufacturingExpenses = "5500"; // Legacy: keeping for backward compatibility
    public const string StaffLoansReceivable = "1210";
    public const string SalariesExpense = "5210";
    /// <summary>
    /// Posting now uses 1320; earlier entries under 2201 must still be read with
    /// LegacyWorkshopTrusts.
    /// </summary>
    public const string WorkshopTrusts = "1320"; // Changed from 2300 — now a Non-Current Asset under Inventory
    public const string LegacyWorkshopTrusts = "2201"; // DEPRECATED: Old Liability code — retained for backward-compatibility with pre-migration journal entries only

    // ═══════════════════════════════════ RECONCILIATION ACCOUNTS
    public const string InventoryGainRevenue = "4400";      // Revenue: stock physically found but not in system
    /// <summary>
    /// A cash count above the expected amount goes here; below it goes to 5700.
    /// </summary>
    public const string CashSurplusRevenue = "4500";        // Revenue: counted cash higher than expected
    public const string InventoryLossExpense = "5600";      // Operating Expense: gold inventory physically lost
    public const string CashShortageExpense = "5700";       // Operating Expense: counted cash lower than expected
    public const string RoundingDifferences = "5900";       // Operating Expense: accounting rounding adjustments
    public const string RetainedEarnings = "3200";          // Equity: accumulated profit/loss

    // ═══════════════════════════════════ CURRENCY & SYSTEM TRUTH ACCOUNTS
    public const string OpeningBalanceEquity = "3999";      // Equity: Opening balances from external systems (Simurg, etc.)
    public const string PartnerCurrentAccount = "3110";     // Equity: Dış ortak cari hesabı (SIMTEST modu)
    public const string PartnerCapitalBase = "3101";         // Equity: Partner share of base capital

    // ═══════════════════════════════════ SHOP-BASED ACCOUNTS

    public const string CardMachineAccount = "1103";        // Asset: POS / Kart Makinesi (clearing/settlement)
    public const string BankAccount2 = "1104";              // Asset: Banka Hesabı 2 (transfer target)
    public const string BankAccount3 = "1105";              // Asset: Banka Hesabı 3 (generic bank)
    public const string ProfitDistribution = "3210";        // Equity: Kar Dağıtımı / Gelirinden Ayrılan Paylar
    /// <summary>
    /// Used to clear parts moving between shops.
    /// </summary>
    public const string ClearingAccount = "1402";           // Asset: Virtual Clearing Account for Cross-Shop Parts

    // ═══════════════════════════════════ CUSTODY ACCOUNTS (Off-Update/Off-Balance)
    public const string CustomerAssetsUnderCustody = "9100"; // Asset (Off-Balance): Siparişe Yönelik Alınan Altın (Memlu Altın)
    public const string LiabilityForCustomerAssets = "9200"; // Liability (Off-Balance): Siparişe Yönelik Alınan Altınlarla Mukabil (Memlu Altınlara Mukabil)
}
