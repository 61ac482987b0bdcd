/*
 * Runs the setup wizard once, inside one serializable transaction. It refuses if the stored
 * configuration already marks setup complete. Otherwise it creates or updates the configuration,
 * optionally adds an admin as both Employee and SystemUser, and adds suppliers or customer ledgers
 * and vault gold items from the request. Those rows are saved, and then chart-of-accounts lookups
 * by code feed one opening-balance journal entry in which each cash, bank, gold, receivable or
 * payable line is balanced against capital. The contact list is walked twice, and the second pass
 * relies on the GeneratedId values the first pass writes onto the inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Settings
{
    /// <summary>
    /// Needs the chart of accounts to be seeded beforehand, because a missing capital account
    /// aborts the run.
    /// </summary>
    public class CompleteSetupWizardCommandHandler : IRequestHandler<CompleteSetupWizardCommand, bool>
    {
        /// <summary>
        /// Supplies the repositories, both saves and the transaction; the handler begins, commits
        /// and rolls back that transaction itself.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly IAccountingEngine _accountingEngine;
        private readonly IPasswordHasher _passwordHasher;

        public CompleteSetupWizardCommandHandler(
            IUnitOfWork unitOfWork,
            IAccountingEngine accountingEngine,
            IPasswordHasher passwordHasher)
        {
            _unitOfWork = unitOfWork;
            _accountingEngine = accountingEngine;
            _passwordHasher = passwordHasher;
        }

        public async Task<bool> Handle(CompleteSetupWizardCommand request, CancellationToken cancellationToken)
        {
            // Ensure we aren't already setup to prevent accidental overwrite
            await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
            // Everything from the configuration check to the commit sits in this try, so any
            // failure reaches the rollback below, including the already-complete refusal.
            try
            {
                // Takes the first configuration row, if any; null means the store has never been
                // configured.
                var config = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);
                // A row that exists but is not marked complete is let through and updated rather
                // than replaced.
                if (config != null && config.IsSetupComplete)
                {
                    throw new UnauthorizedAccessException("Setup has already been completed. Cannot run the Setup Wizard again.");
                }

                if (config == null)
                {
                    // A fresh configuration takes the store details, the USD rate and the four
                    // manual gold prices from the request, and fixed defaults fill every other
                    // setting. The gold prices go in the order 21K, 24K, 22K, 18K, so they must
                    // match the constructor's parameter order. A missing logo becomes an empty
                    // string.
                    config = new AppConfiguration(
                        request.StoreName,
                        request.StoreAddress,
                        request.TaxNumber,
                        request.ContactPhone,
                        0.0m, // Default VAT
                        85.0m, // Default Zakat Nisab
                        "",
                        request.UsdToIqdRate,
                        1600m, // Default EUR to IQD
                        "",
                        "",
                        request.ManualGoldPrice21K,
                        request.ManualGoldPrice24K,
                        request.ManualGoldPrice22K,
                        request.ManualGoldPrice18K,
                        true, // IsManualGoldPrice
                        31.1034768m, // OunceWeight (Troy ounce)
                        "ملاحظة: البضاعة المباعة لا ترد ولا تستبدل إلا ضمن الشروط المحددة.", // InvoiceNote
                        3, // AutoRoundDigits
                        true, // DualMonitorMode
                        "", // ScaleComPort
                        9600, // ScaleBaudRate
                        "", // ScaleBrand
                        null, // CustomIndirectPrice21K
                        false, // UseCustomIndirectPrice
                        request.StoreLogoBase64 ?? ""
                    );
                    // Only added here; the first SaveChangesAsync writes it.
                    await _unitOfWork.Repository<AppConfiguration>().AddAsync(config);
                }
                else
                {
                    // Update existing config if not set but exists (rare)
                    config.Update(
                        request.StoreName,
                        request.StoreAddress,
                        request.TaxNumber,
                        request.ContactPhone,
                        config.VatPercentage,
                        config.ZakatNisabGrams,
                        config.GoldApiKey,
                        request.UsdToIqdRate,
                        config.EurToIqdRate,
                        config.TelegramBotToken,
                        config.TelegramChatId,
                        request.ManualGoldPrice21K,
                        config.ManualGoldPrice24K,
                        request.ManualGoldPrice22K,
                        request.ManualGoldPrice18K,
                        config.IsManualGoldPrice,
                        config.OunceWeight,
                        config.InvoiceNote,
                        config.AutoRoundDigits,
                        config.ScaleComPort,
                        config.ScaleBaudRate,
                        "",
                        null,
                        false,
                        ""
                    );
                    // Marks the existing row complete, so a later run hits the refusal at the top.
                    config.CompleteSetup();
                }

                // 2. Create Admin User if provided
                if (request.AdminUser != null && !string.IsNullOrWhiteSpace(request.AdminUser.Username))
                {
                    // Only Employee usernames are checked. When one already matches, neither the
                    // Employee nor the SystemUser is created, and the run continues without error.
                    var existingUser = await _unitOfWork.Repository<Employee>().Query()
                        .FirstOrDefaultAsync(e => e.Username == request.AdminUser.Username, cancellationToken);
                        
                    if (existingUser == null)
                    {
                        // The password is hashed once, and both records below store that same
                        // hash.
                        var hashedPassword = _passwordHasher.HashPassword(request.AdminUser.Password);
                        
                        // The employee gets the fixed role text Admin, while the SystemUser below
                        // gets the UserRole.Admin enum value.
                        var employee = new Domain.Entities.Employee(
                            request.AdminUser.FullName,
                            request.AdminUser.Username,
                            "Admin",
                            hashedPassword
                        );
                        await _unitOfWork.Repository<Employee>().AddAsync(employee);

                        var systemUser = new SystemUser(request.AdminUser.Username, hashedPassword, UserRole.Admin);
                        await _unitOfWork.Repository<SystemUser>().AddAsync(systemUser);
                    }
                }

                // 3. Create Contacts and Suppliers, and collect opening balances
                
                if (request.Contacts != null)
                {
                    // First pass over contacts. Entries with a blank name are skipped, suppliers
                    // become Supplier rows and everyone else becomes a CustomerLedger.
                    foreach (var c in request.Contacts)
                    {
                        if (string.IsNullOrWhiteSpace(c.Name)) continue;

                        if (c.IsSupplier)
                        {
                            var supplier = new Supplier(c.Name, c.Phone, "");
                            // Writes the new entity's Id back onto the input object, so the debt
                            // pass below can tag journal lines with it. This works before saving
                            // because the Id is read straight off the constructed entity.
                            c.GeneratedId = supplier.Id;
                            await _unitOfWork.Repository<Supplier>().AddAsync(supplier);
                        }
                        else
                        {
                            // Apart from name and phone, customer ledgers are created with fixed
                            // arguments, including IQD as the currency.
                            var ledger = new CustomerLedger(c.Name, c.Phone, "", 500000000m, "IQD", 0m, 0m, false, 0m, null);
                            c.GeneratedId = ledger.Id;
                            await _unitOfWork.Repository<CustomerLedger>().AddAsync(ledger);
                        }
                    }
                }

                // 4. Create GoldItems & record initial inventory value
                decimal totalGold21KEquivalent = request.InitialGoldInVaultWeight;
                // Vault gold is counted as 21K. Its weight enters the 21K-equivalent total
                // unchanged and is valued at the manual 21K price; for example, 100 g at a price
                // of 90,000 gives 9,000,000.
                decimal totalGoldValue = request.InitialGoldInVaultWeight * request.ManualGoldPrice21K;
                
                if (request.InitialItems != null)
                {
                    foreach(var item in request.InitialItems)
                    {
                        // Items with zero or negative weight add no value and create no GoldItem.
                        if (item.Weight <= 0) continue;

                        decimal purity = GoldHelper.GetPurity(item.Karat);
                        // Karats other than 18, 21, 22 and 24 are priced at the 21K rate, while
                        // their 21K-equivalent weight below still uses their real karat.
                        decimal priceForKarat = item.Karat switch
                        {
                            18 => request.ManualGoldPrice18K,
                            21 => request.ManualGoldPrice21K,
                            22 => request.ManualGoldPrice22K,
                            24 => request.ManualGoldPrice24K,
                            _ => request.ManualGoldPrice21K
                        };

                        totalGoldValue += (item.Weight * priceForKarat);
                        // Converts weight to 21K grams by the karat ratio. For example, 10 g of
                        // 18K adds 10 × 18 / 21 ≈ 8.571 g, and its value adds 10 × the 18K price.
                        totalGold21KEquivalent += (item.Weight * item.Karat / 21m);

                        // Scrap items get a fixed category string in place of CategoryName and
                        // true for the boolean before PieceCount. Other items pass true there only
                        // when PieceCount is above 1.
                        if (item.IsScrap)
                        {
                            // Each item gets its own newly generated short barcode, and its weight
                            // is passed for both weight arguments.
                            var gold = new GoldItem(
                                BarcodeGenerator.GenerateShortBarcode(),
                                item.Description,
                                "ذهب كسر",
                                item.Karat,
                                purity,
                                item.Weight,
                                item.Weight,
                                0m, 0m, 0m,
                                "",
                                0m, 0m,
                                true,
                                item.PieceCount,
                                LocationStatus.InVault
                            );
                            await _unitOfWork.Repository<GoldItem>().AddAsync(gold);
                        }
                        else
                        {
                            var gold = new GoldItem(
                                BarcodeGenerator.GenerateShortBarcode(),
                                item.Description,
                                item.CategoryName,
                                item.Karat,
                                purity,
                                item.Weight,
                                item.Weight,
                                0m, 0m, 0m,
                                "",
                                0m, 0m,
                                item.PieceCount > 1,
                                item.PieceCount,
                                LocationStatus.InVault
                            );
                            await _unitOfWork.Repository<GoldItem>().AddAsync(gold);
                        }
                    }
                }

                // Writes the configuration, users, contacts and items inside the still-open
                // transaction before the account lookups and journal entry; none of it is
                // committed until CommitTransactionAsync.
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                // Final accounting entry for the initial inventory balances and account balances
                var openingBalances = new List<OpeningBalanceItem>();
                
                // Local helper that turns an account code into its Id, or Guid.Empty when no
                // account has that code; each call runs its own query.
                async Task<Guid> getAccountId(string code) => 
                    (await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == code, cancellationToken))?.Id ?? Guid.Empty;

                var capitalAccountId = await getAccountId(AccountCodes.Capital); // رأس المال
                var cashAccountId = await getAccountId(AccountCodes.CashierDrawer); // الصندوق
                var bankAccountId = await getAccountId(AccountCodes.BankAccount); // البنك
                var goldAccountId = await getAccountId(AccountCodes.GoldInventory); // مخزون الذهب
                var arAccountId = await getAccountId(AccountCodes.AccountsReceivable); // ذمم مدينة
                var apAccountId = await getAccountId(AccountCodes.AccountsPayable); // ذمم دائنة

                // Capital is the balancing side of every opening line, so its absence is the only
                // one that aborts the run. Any other missing account just drops the lines that
                // would use it.
                if (capitalAccountId == Guid.Empty)
                {
                    throw new InvalidOperationException("Capital account (3100) not found in Chart of Accounts. Ensure accounting seeders have run.");
                }

                // 1. Cash, Bank, and Gold capital entries
                if (request.InitialCashInDrawer > 0 && cashAccountId != Guid.Empty)
                {
                    // Each balance becomes a debit and a capital credit of the same amount and
                    // currency, which keeps the entry balanced per currency. For example,
                    // 2,000,000 IQD in the drawer yields Debit cash 2,000,000 and Credit capital
                    // 2,000,000. Zero or negative amounts add nothing.
                    openingBalances.Add(new OpeningBalanceItem { AccountId = cashAccountId, DebitIQD = request.InitialCashInDrawer });
                    openingBalances.Add(new OpeningBalanceItem { AccountId = capitalAccountId, CreditIQD = request.InitialCashInDrawer });
                }
                if (request.InitialCashInDrawerUSD > 0 && cashAccountId != Guid.Empty)
                {
                    openingBalances.Add(new OpeningBalanceItem { AccountId = cashAccountId, DebitUSD = request.InitialCashInDrawerUSD });
                    openingBalances.Add(new OpeningBalanceItem { AccountId = capitalAccountId, CreditUSD = request.InitialCashInDrawerUSD });
                }
                if (request.InitialCashInBank > 0 && bankAccountId != Guid.Empty)
                {
                    openingBalances.Add(new OpeningBalanceItem { AccountId = bankAccountId, DebitIQD = request.InitialCashInBank });
                    openingBalances.Add(new OpeningBalanceItem { AccountId = capitalAccountId, CreditIQD = request.InitialCashInBank });
                }
                if (request.InitialCashInBankUSD > 0 && bankAccountId != Guid.Empty)
                {
                    openingBalances.Add(new OpeningBalanceItem { AccountId = bankAccountId, DebitUSD = request.InitialCashInBankUSD });
                    openingBalances.Add(new OpeningBalanceItem { AccountId = capitalAccountId, CreditUSD = request.InitialCashInBankUSD });
                }
                // Gold is posted with both an IQD value and a 21K-equivalent weight on each side.
                // The test is on weight, so gold with weight above zero is recorded even if its
                // priced value is zero.
                if (totalGold21KEquivalent > 0 && goldAccountId != Guid.Empty)
                {
                    openingBalances.Add(new OpeningBalanceItem { AccountId = goldAccountId, DebitIQD = totalGoldValue, DebitGold = totalGold21KEquivalent });
                    openingBalances.Add(new OpeningBalanceItem { AccountId = capitalAccountId, CreditIQD = totalGoldValue, CreditGold = totalGold21KEquivalent });
                }

                // 2. Contacts and Suppliers Debts
                if (request.Contacts != null)
                {
                    // Second pass over the same contact list. It uses the same blank-name test as
                    // the first pass, so every contact reaching here has a GeneratedId.
                    foreach (var c in request.Contacts)
                    {
                        if (string.IsNullOrWhiteSpace(c.Name)) continue;
                        // A contact is skipped only when all three debts are zero or negative;
                        // otherwise each positive currency gets its own pair. For example, a
                        // customer owing only 50 USD yields just Debit AR 50 USD and Credit
                        // capital 50 USD.
                        if (c.DebtIQD <= 0 && c.DebtUSD <= 0 && c.DebtGold <= 0) continue;

                        // Supplier: We owe them → Credit AP (ذمم دائنة), Debit Capital as the balancing entry
                        if (c.IsSupplier)
                        {
                            if (c.DebtIQD > 0 && apAccountId != Guid.Empty && capitalAccountId != Guid.Empty)
                            {
                                // Only the payable side carries EntityId, which links the line to
                                // the supplier created in the first pass; the capital side has
                                // none.
                                openingBalances.Add(new OpeningBalanceItem { AccountId = apAccountId, CreditIQD = c.DebtIQD, EntityId = c.GeneratedId });
                                openingBalances.Add(new OpeningBalanceItem { AccountId = capitalAccountId, DebitIQD = c.DebtIQD });
                            }
                            if (c.DebtUSD > 0 && apAccountId != Guid.Empty && capitalAccountId != Guid.Empty)
                            {
                                openingBalances.Add(new OpeningBalanceItem { AccountId = apAccountId, CreditUSD = c.DebtUSD, EntityId = c.GeneratedId });
                                openingBalances.Add(new OpeningBalanceItem { AccountId = capitalAccountId, DebitUSD = c.DebtUSD });
                            }
                            if (c.DebtGold > 0 && apAccountId != Guid.Empty && capitalAccountId != Guid.Empty)
                            {
                                openingBalances.Add(new OpeningBalanceItem { AccountId = apAccountId, CreditGold = c.DebtGold, EntityId = c.GeneratedId });
                                openingBalances.Add(new OpeningBalanceItem { AccountId = capitalAccountId, DebitGold = c.DebtGold });
                            }
                        }
                        // Customer: They owe us → Debit AR (ذمم مدينة), Credit Capital as the balancing entry
                        else
                        {
                            if (c.DebtIQD > 0 && arAccountId != Guid.Empty && capitalAccountId != Guid.Empty)
                            {
                                // Mirrors the supplier case: the receivable debit carries the
                                // customer ledger's Id and capital takes the credit.
                                openingBalances.Add(new OpeningBalanceItem { AccountId = arAccountId, DebitIQD = c.DebtIQD, EntityId = c.GeneratedId });
                                openingBalances.Add(new OpeningBalanceItem { AccountId = capitalAccountId, CreditIQD = c.DebtIQD });
                            }
                            if (c.DebtUSD > 0 && arAccountId != Guid.Empty && capitalAccountId != Guid.Empty)
                            {
                                openingBalances.Add(new OpeningBalanceItem { AccountId = arAccountId, DebitUSD = c.DebtUSD, EntityId = c.GeneratedId });
                                openingBalances.Add(new OpeningBalanceItem { AccountId = capitalAccountId, CreditUSD = c.DebtUSD });
                            }
                            if (c.DebtGold > 0 && arAccountId != Guid.Empty && capitalAccountId != Guid.Empty)
                            {
                                openingBalances.Add(new OpeningBalanceItem { AccountId = arAccountId, DebitGold = c.DebtGold, EntityId = c.GeneratedId });
                                openingBalances.Add(new OpeningBalanceItem { AccountId = capitalAccountId, CreditGold = c.DebtGold });
                            }
                        }
                    }
                }

                // No journal entry is recorded when every opening amount was zero or lacked a
                // matching account.
                if (openingBalances.Count > 0)
                {
                    // Record the OP-BAL opening balance journal entry
                    await _accountingEngine.RecordCustomJournalEntryAsync(
                        DateTime.UtcNow,
                        "OP-BAL",
                        "أرصدة افتتاحية",
                        "أرصدة افتتاحية من معالج التهيئة",
                        openingBalances,
                        cancellationToken
                    );
                }

                await _unitOfWork.SaveChangesAsync(cancellationToken);
                // The commit comes only after the final save, so everything saved during the run
                // becomes durable together.
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
                return true;
            }
            catch
            {
                // Undoes both saves and rethrows the original exception unchanged, so the method
                // either returns true or throws, and never returns false.
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }
    }
}
