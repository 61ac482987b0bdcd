/*
 * Fills an empty chart of accounts with a fixed default set of asset, liability, equity, revenue
 * and expense accounts, each given as code, name and account type. It works on any DbContext whose
 * model includes ChartOfAccount, reaching the table through Set<ChartOfAccount>() rather than a
 * typed property. It checks for existing rows first and returns early if it finds any. Only when
 * the table is empty does it build the list, stage it and save it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Accounting
{
    /// <summary>
    /// Seeds the default chart of accounts for the system. (بذر دليل الحسابات الافتراضي)
    /// </summary>
    public static class AccountingSeeder
    {
        /// <summary>
        /// The caller supplies the context and controls its lifetime. Any changes already pending
        /// on that context are written by the same SaveChangesAsync call at the end.
        /// </summary>
        public static async Task SeedChartOfAccountsAsync(DbContext context)
        {
            // The generic Set call lets the seeder use any context that maps ChartOfAccount,
            // without knowing the concrete context type.
            var accountsSet = context.Set<ChartOfAccount>();

            // Check if chart of accounts is already seeded
            if (await accountsSet.AnyAsync())
            {
                // The guard is all-or-nothing. A single existing row, even one account entered by
                // hand, skips the whole default list. Codes added to this list later are therefore
                // never inserted into a database that already has accounts.
                return;
            }

            // The 44 entries are not kept in code order; for example, 1103 to 1105 come after
            // 5500. Nothing in this method sorts them or relies on their order. Related accounts
            // are grouped only through the comments next to them.
            var accounts = new List<ChartOfAccount>
            {
                // الأصول
                new ChartOfAccount("1", "الأصول (الموجودات)", AccountType.Asset),
                new ChartOfAccount("11", "الأصول المتداولة", AccountType.Asset),
                new ChartOfAccount("1402", "حساب وسيط التسوية", AccountType.Asset),

                // الصناديق والخزائن (الأصول)
                new ChartOfAccount("1100", "الصندوق الرئيسي", AccountType.Asset),
                new ChartOfAccount("1101", "درج الكاشير", AccountType.Asset),
                new ChartOfAccount("1102", "الحساب البنكي", AccountType.Asset),

                // المديونيات (الذمم المدينة)
                new ChartOfAccount("1200", "ذمم العملاء (مدينون)", AccountType.Asset),
                new ChartOfAccount("1210", "سلف ومستحقات الموظفين", AccountType.Asset),

                // مخزون الذهب (الأصول)
                new ChartOfAccount("1300", "مخزون الذهب والمشغولات", AccountType.Asset),
                new ChartOfAccount("1310", "مخزون ذهب الكسر (خزنة الكسر)", AccountType.Asset),
                new ChartOfAccount("1320", "بضاعة قيد التشغيل لدى الورش (WIP)", AccountType.Asset),

                // المطلوبات (الموردون والضرائب)
                new ChartOfAccount("2", "الخصوم (المطلوبات)", AccountType.Liability),
                new ChartOfAccount("2100", "ذمم الموردين (دائنون)", AccountType.Liability),
                new ChartOfAccount("2200", "ضريبة القيمة المضافة المستحقة", AccountType.Liability),

                // حقوق الملكية
                new ChartOfAccount("3", "حقوق الملكية", AccountType.Equity),
                new ChartOfAccount("3100", "رأس المال الافتتاحي", AccountType.Equity),

                // الإيرادات
                new ChartOfAccount("4", "الإيرادات", AccountType.Revenue),
                new ChartOfAccount("4100", "إيرادات مبيعات ذهب وأحجار", AccountType.Revenue),
                new ChartOfAccount("4101", "مردودات المبيعات", AccountType.Revenue),
                new ChartOfAccount("4200", "إيرادات أجور وصياغة", AccountType.Revenue),
                new ChartOfAccount("4300", "إيرادات أخرى (صيانة وتصليح)", AccountType.Revenue),
                new ChartOfAccount("4301", "إيرادات الصيانة والتصليح", AccountType.Revenue),

                // المصروفات
                new ChartOfAccount("5", "المصروفات", AccountType.Expense),
                new ChartOfAccount("5100", "تكلفة البضاعة المباعة", AccountType.Expense),
                new ChartOfAccount("5101", "مردودات المشتريات", AccountType.Expense),
                new ChartOfAccount("5200", "مصروفات تشغيلية وإدارية", AccountType.Expense),
                new ChartOfAccount("5210", "مصروفات الرواتب والأجور", AccountType.Expense),
                new ChartOfAccount("5300", "خسائر هدر التصنيع", AccountType.Expense),
                new ChartOfAccount("5400", "خصومات مسموح بها (مردودات مبيعات)", AccountType.Expense),
                new ChartOfAccount("5500", "أجور ومصروفات التصنيع (ورش)", AccountType.Expense),

                // Payment card machine: tracks card payment settlements
                // separately so reconciliation is clean
                new ChartOfAccount("1103", "ماكينة بطاقات (Card Machine)", AccountType.Asset),
                // Production 'box' accounts: production paid via
                // سحب من البنك or صرف من الخزنة، each going through its own dedicated 'box'.
                new ChartOfAccount("1104", "حساب بنكي 2", AccountType.Asset),
                new ChartOfAccount("1105", "حساب بنكي 3", AccountType.Asset),
                // Retained earnings
                new ChartOfAccount("3200", "الأرباح المحتجزة", AccountType.Equity),
                new ChartOfAccount("3999", "حقوق ملكية أرصدة افتتاحية", AccountType.Equity),
                // Partner capital accounts:
                // 3110 is a contra-equity bucket for «سحوبات شخصية» withdrawals,
                // 3101 is the owner's initial capital contribution account.
                new ChartOfAccount("3110", "الحساب الجاري للشريك", AccountType.Equity),
                new ChartOfAccount("3101", "رأس مال الشريك الأساسي", AccountType.Equity),
                new ChartOfAccount("3210", "توزيعات الأرباح", AccountType.Equity),
                // Inventory variance and Till over/short
                new ChartOfAccount("4400", "إيرادات فروقات الجرد (زيادة)", AccountType.Revenue),
                new ChartOfAccount("4500", "إيرادات فائض الصندوق", AccountType.Revenue),
                new ChartOfAccount("5600", "مصروفات خسائر/عجز المخزون", AccountType.Expense),
                new ChartOfAccount("5700", "مصروفات عجز الصندوق", AccountType.Expense),
                // Repair object appraisal
                new ChartOfAccount("9100", "أمانات ذهب الزبائن لدى الصيانة", AccountType.Asset),
                new ChartOfAccount("9200", "التزام أمانات ذهب الزبائن", AccountType.Liability)
            };
            // AddRangeAsync only starts tracking the new entities, so nothing reaches the database
            // until the save below. If the method stopped here, the context would hold the
            // accounts in memory and the table would stay empty.
            await accountsSet.AddRangeAsync(accounts);
            // All 44 accounts are written in one SaveChangesAsync call. With a relational
            // provider, EF Core wraps that call in a transaction by default, so a failure on any
            // row leaves none of them saved.
            await context.SaveChangesAsync();
        }
    }
}
