/*
 * Builds or repairs the chart of accounts in the database so that it holds one account per code
 * and matches a fixed list of accounts. It first deletes duplicate codes. It then moves a legacy
 * 2201 account to code 1320 and makes sure 1320 is an Asset. Next it inserts every listed account
 * whose code is absent. Finally it links child accounts to their root accounts by setting
 * ParentAccountId. Duplicates must be cleared before the dictionary keyed by code is built, and
 * new accounts are saved before any parent is assigned.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Persistence.Data;

public static class AccountingSeeder
{
    // Workshop WIP account: 1320 carries this name; a legacy 2201 account is moved to 1320.
    private const string WorkshopWipAccountName = "بضاعة قيد التشغيل لدى الورش (WIP)";

    /// <summary>
    /// Loads the whole ChartOfAccounts table into memory and groups it by AccountCode. For each
    /// code that appears more than once, it keeps one row and removes the rest. The Ids are Guids,
    /// so "lowest" follows Guid ordering, not insertion order.
    /// </summary>
    public static async Task SeedChartOfAccountsAsync(ZalvoFenDbContext context)
    {
        // Dedup any duplicate codes already in the DB by keeping the one with the lowest Id.
        var duplicates = (await context.ChartOfAccounts.ToListAsync()).GroupBy(a => a.AccountCode).Where(g => g.Count() > 1).ToList();
        foreach (var dup in duplicates)
        {
            var toKeep = dup.OrderBy(a => a.Id).First();
            var toDelete = dup.Where(a => a.Id != toKeep.Id).ToList();
            context.ChartOfAccounts.RemoveRange(toDelete);
        }
        // The removals must be saved here because the dictionary below comes from a new database
        // query. If duplicates were still stored, ToDictionaryAsync would throw on the repeated
        // key.
        if (duplicates.Any())
        {
            await context.SaveChangesAsync();
        }

        // This dictionary is the working set for the rest of the method. It holds every existing
        // account keyed by code, and the newly added accounts are put into it later.
        var existingAccountsDict = await context.ChartOfAccounts.ToDictionaryAsync(a => a.AccountCode);

        // Complete tree with explicit hierarchical mapping
        var targetAccounts = new List<ChartOfAccount>
            {
                // Level 1 (Root Accounts)
                new("1", "الأصول (الموجودات)", AccountType.Asset),
                new("11", "الأصول المتداولة", AccountType.Asset),

                // Level 2 & 3 (Sub-accounts and Treasury cash boxes)
                new("1100", "الصندوق الرئيسي", AccountType.Asset),
                new("1101", "درج الكاشير", AccountType.Asset),
                new("1102", "الحساب البنكي", AccountType.Asset),
                new("1103", "كي كارد (جهاز نقاط البيع)", AccountType.Asset),
                new("1104", "حساب بنكي إضافي 2", AccountType.Asset),
                new("1105", "حساب بنكي إضافي 3", AccountType.Asset),
                new("1200", "ذمم العملاء (مدينون)", AccountType.Asset),
                new("1210", "سلف ومستحقات الموظفين", AccountType.Asset),
                new("1300", "مخزون الذهب والمشغولات", AccountType.Asset),
                new("1310", "مخزون ذهب الكسر (خزنة الكسر)", AccountType.Asset),
                new("1320", WorkshopWipAccountName, AccountType.Asset),
                new("1401", "أحجار كريمة وماس", AccountType.Asset),
                new("1402", "حساب وسيط تسوية العملات (Currency Clearing)", AccountType.Asset),

                // Liabilities
                new("2", "الخصوم (المطلوبات)", AccountType.Liability),
                new("2100", "ذمم الموردين (دائنون)", AccountType.Liability),
                new("2200", "ضريبة القيمة المضافة المستحقة", AccountType.Liability),

                // Equity
                new("3", "حقوق الملكية", AccountType.Equity),
                new("3100", "رأس المال الافتتاحي", AccountType.Equity),
                new("3110", "حسابات الشركاء الجارية", AccountType.Equity),
                new("3101", "رأس مال الشركاء", AccountType.Equity),
                new("3210", "توزيعات الأرباح", AccountType.Equity),
                new("3200", "الأرباح المحتجزة (Retained Earnings)", AccountType.Equity),
                new("3999", "رصيد افتتاحي (Opening Balance Equity)", AccountType.Equity),

                // Revenue
                new("4", "الإيرادات", AccountType.Revenue),
                new("4100", "إيرادات مبيعات ذهب وأحجار", AccountType.Revenue),
                new("4101", "مردودات المبيعات", AccountType.Revenue),
                new("4200", "إيرادات أجور وصياغة", AccountType.Revenue),
                new("4300", "إيرادات أخرى (صيانة وتصليح)", AccountType.Revenue),
                new("4301", "إيرادات الصيانة والتصليح", AccountType.Revenue),
                new("4400", "أرباح فروقات الجرد (زيادة)", AccountType.Revenue),

                // Expense
                new("5", "المصروفات", AccountType.Expense),
                new("5100", "تكلفة البضاعة المباعة", AccountType.Expense),
                new("5101", "مردودات المشتريات", AccountType.Expense),
                new("5200", "مصروفات تشغيلية وإدارية", AccountType.Expense),
                new("5210", "مصروفات الرواتب والأجور", AccountType.Expense),
                new("5300", "خسائر هدر التصنيع", AccountType.Expense),
                new("5400", "خصومات مسموح بها (مردودات مبيعات)", AccountType.Expense),
                new("5500", "أجور ومصروفات التصنيع (ورش)", AccountType.Expense),
                new("5600", "خسائر فروقات الجرد (نقص)", AccountType.Expense),
                new("4500", "أرباح زيادة الصندوق (فائض)", AccountType.Revenue),
                new("5700", "خسائر نقص الصندوق (عجز)", AccountType.Expense),
                new("5900", "فروقات التقريب وجبر الكسور", AccountType.Expense),
                new("9100", "أمانات ذهب الزبائن لدى الصيانة", AccountType.Asset),
                new("9200", "التزام أمانات ذهب الزبائن", AccountType.Liability)
            };

        // Records whether an already tracked account was changed, so that those changes are saved
        // even when no new account is added.
        bool wipReclassified = false;
        
        // Reclassify legacy 2201 to 1320 if 1320 is missing
        if (!existingAccountsDict.ContainsKey("1320") && existingAccountsDict.TryGetValue("2201", out var legacyWipAccount))
        {
            // The account is re-keyed in the dictionary as well as renamed. Because of this, the
            // check for missing accounts does not insert a second 1320, and the parent mapping
            // finds it under its new code. If both 2201 and 1320 already exist, 2201 is left
            // untouched.
            existingAccountsDict.Remove("2201");
            legacyWipAccount.ChangeCode("1320");
            existingAccountsDict["1320"] = legacyWipAccount;
            wipReclassified = true;
        }

        // If 1320 exists but is not classified as an Asset, convert it to Asset
        if (existingAccountsDict.TryGetValue("1320", out var wipAccount))
        {
            // Only a non-Asset type triggers this step. Update also replaces the name with
            // WorkshopWipAccountName, so a 1320 that is already an Asset keeps its current name.
            if (wipAccount.AccountType != AccountType.Asset)
            {
                wipAccount.Update(WorkshopWipAccountName, AccountType.Asset);
                wipReclassified = true;
            }
        }

        // Accounts are matched by code only. An existing account with the same code but a
        // different name or type (other than 1320 above) is not changed. For example, a database
        // holding only codes 1 to 5 gets every other listed account added.
        var accountsToAdd = targetAccounts.Where(a => !existingAccountsDict.ContainsKey(a.AccountCode)).ToList();

        if (accountsToAdd.Any())
        {
            await context.ChartOfAccounts.AddRangeAsync(accountsToAdd);
            await context.SaveChangesAsync(); // Save first to get generated IDs for mapping
            
            // Add newly created accounts to dictionary for parent mapping
            foreach (var add in accountsToAdd)
            {
                // Adding the new accounts to the dictionary lets them serve as parents or children
                // in the mapping below, alongside the accounts that already existed.
                existingAccountsDict[add.AccountCode] = add;
            }
        }

        // Helper function to set parent safely
        Action<ChartOfAccount, Guid> setParent = (account, parentId) =>
        {
            // The property is looked up by name through reflection. If ChartOfAccount has no
            // property with that name, parentProp is null and the call silently does nothing.
            var parentProp = typeof(ChartOfAccount).GetProperty("ParentAccountId");
            parentProp?.SetValue(account, parentId);
        };

        // Level 1 is parent of Level 2, etc.
        if (existingAccountsDict.TryGetValue("1", out var rootAsset) && existingAccountsDict.TryGetValue("11", out var currentAsset))
        {
            // The asset tree has three levels (1, then 11, then the leaf accounts); the other
            // roots take their children directly. If either 1 or 11 is missing, no asset parent is
            // set at all.
            setParent(currentAsset, rootAsset.Id);
            
            // Map Level 3 leaf accounts to Level 2
            string[] level3Codes = { "1100", "1101", "1102", "1103", "1104", "1105", "1200", "1210", "1300", "1310", "1320", "1401" };
            foreach (var code in level3Codes)
            {
                if (existingAccountsDict.TryGetValue(code, out var leaf))
                {
                    // 1402 is not in this list, and 9100, 4101, 5101 and 9200 are not in any list
                    // below, so their parent is never set by this method.
                    setParent(leaf, currentAsset.Id);
                }
            }
        }

        // Parent assignments for liabilities
        if (existingAccountsDict.TryGetValue("2", out var rootLiability))
        {
            // Each root block only sets a parent for child codes that are present in the
            // dictionary. A missing code is skipped, not created.
            string[] level2Codes = { "2100", "2200" };
            foreach (var code in level2Codes)
            {
                if (existingAccountsDict.TryGetValue(code, out var child))
                {
                    setParent(child, rootLiability.Id);
                }
            }
        }

        // Parent assignments for equities
        if (existingAccountsDict.TryGetValue("3", out var rootEquity))
        {
            // Both 3101 and 3110 are attached directly to the equity root, not nested under 3100.
            string[] level2Codes = { "3100", "3200", "3999", "3101", "3110", "3210" };
            foreach (var code in level2Codes)
            {
                if (existingAccountsDict.TryGetValue(code, out var child))
                {
                    setParent(child, rootEquity.Id);
                }
            }
        }

        // Parent assignments for revenues
        if (existingAccountsDict.TryGetValue("4", out var rootRevenue))
        {
            // 4301 is a direct child of the revenue root, the same as 4300.
            string[] level2Codes = { "4100", "4200", "4300", "4301", "4400", "4500" };
            foreach (var code in level2Codes)
            {
                if (existingAccountsDict.TryGetValue(code, out var child))
                {
                    setParent(child, rootRevenue.Id);
                }
            }
        }

        // Parent assignments for expenses
        if (existingAccountsDict.TryGetValue("5", out var rootExpense))
        {
            // 5210 hangs from the expense root, not from 5200.
            string[] level2Codes = { "5100", "5200", "5210", "5300", "5400", "5500", "5600", "5700", "5900" };
            foreach (var code in level2Codes)
            {
                if (existingAccountsDict.TryGetValue(code, out var child))
                {
                    setParent(child, rootExpense.Id);
                }
            }
        }

        if (accountsToAdd.Any())
        {
            // UpdateRange marks the added accounts as modified, so their ParentAccountId values
            // are written in this second save.
            context.ChartOfAccounts.UpdateRange(accountsToAdd);
            await context.SaveChangesAsync();
        }
        else if (wipReclassified)
        {
            // Reached only when nothing was added but 1320 was moved or retyped. When neither
            // happened, this method makes no further SaveChangesAsync call.
            await context.SaveChangesAsync();
        }
    }
}
