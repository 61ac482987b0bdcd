/*
 * Records a wholesale gold settlement with a supplier as one balanced journal entry. Handle first
 * checks the cashier role, non-negative amounts, a known karat, the ounce price and exchange rate
 * against market and configured bands, and that the day is still open, all before any transaction
 * starts. It then opens a serializable transaction, loads the supplier, posts four mirrored lines
 * on the payable and clearing accounts plus any rounding line, and commits, rolling back on any
 * failure. GetAccountIdAsync resolves each account code to its id.
 */
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace ZalvoFen.Application.Features.Sales;

public class ProcessWholesaleSettlementHandler : IRequestHandler<ProcessWholesaleSettlementCommand, Guid>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IGoldPriceService _goldPriceService;
    private readonly IAuthorizationService _auth;

    public ProcessWholesaleSettlementHandler(
        IUnitOfWork unitOfWork,
        IAccountingEngine accountingEngine,
        IGoldPriceService goldPriceService,
        IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _goldPriceService = goldPriceService;
        _auth = auth;
    }

    public async Task<Guid> Handle(ProcessWholesaleSettlementCommand request, CancellationToken cancellationToken)
    {
        // The role check comes first, so no price lookup or database query runs for a caller
        // without the cashier role.
        _auth.RequireRole(UserRole.Cashier);
        // Zero passes for every field; only negatives are rejected, and a zero ounce price skips
        // the market band check below.
        if (request.TotalValue < 0 || request.WeightInGrams < 0 || request.OunceWeight < 0 || request.PricePerOunceUsd < 0)
        {
            throw new InvalidOperationException("لا يمكن تنفيذ العملية بقيم سالبة للوزن أو المبلغ.");
        }

        // The purity factor from TryGetPurity is carried on both gold legs; an unknown karat stops
        // the request here.
        if (!ZalvoFen.Domain.Common.GoldHelper.TryGetPurity(request.GoldKarat, out var assetPurity))
        {
            throw new InvalidOperationException("عيار الذهب غير صالح.");
        }

        // Validate price against internal market (must be within ±10% of market rate)
        if (request.PricePerOunceUsd > 0)
        {
            // The 24-karat gram price is scaled to a troy ounce by 31.1035 grams. The band is ±10%
            // of that ounce price divided by the request's exchange rate, or by 1500 when no
            // positive rate is given.
            var marketGramUsd = await _goldPriceService.GetCurrentPricePerGramAsync(24);
            var marketOunceUsd = marketGramUsd * 31.1035m;
            var exchangeRate = request.ExchangeRate > 0 ? request.ExchangeRate : 1500m;
            var marketOunceLocal = marketOunceUsd / exchangeRate;
            var maxAllowed = marketOunceLocal * 1.10m;
            var minAllowed = marketOunceLocal * 0.90m;
            if (request.PricePerOunceUsd < minAllowed || request.PricePerOunceUsd > maxAllowed)
            {
                throw new InvalidOperationException(
                    $"سعر الأونصة ({request.PricePerOunceUsd:N2}) خارج النطاق المسموح به ({minAllowed:N2} - {maxAllowed:N2}). سعر السوق: {marketOunceLocal:N2}.");
            }
        }

        // Validate exchange rate against system configuration (±20% range)
        if (request.SupplierCurrency == "IQD" && request.ExchangeRate > 0)
        {
            // Only IQD settlements with a positive rate reach this check. The first configuration
            // row supplies the reference rate, or 1500 if there is none; for example, 1500 allows
            // 1200 to 1800 inclusive.
            var config = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);
            decimal systemUsdRate = config?.UsdToIqdRate ?? 1500m;
            decimal minRate = systemUsdRate * 0.8m;
            decimal maxRate = systemUsdRate * 1.2m;

            if (request.ExchangeRate < minRate || request.ExchangeRate > maxRate)
            {
                throw new InvalidOperationException($"سعر الصرف ({request.ExchangeRate:N0}) خارج النطاق المسموح به ({minRate:N0} - {maxRate:N0}). سعر النظام: {systemUsdRate:N0}.");
            }
        }

        // Day-close guard
        if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
        {
            throw new InvalidOperationException("لا يمكن تنفيذ التسوية لأن الصندوق مغلق لهذا اليوم.");
        }

        // Serializable isolation covers the supplier and account reads and the journal insert
        // until commit or rollback. The checks above run outside it, so their failures need no
        // rollback.
        await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        try
        {
            // Get supplier for statement
            var supplier = await _unitOfWork.Repository<Supplier>()
                .Query()
                .FirstOrDefaultAsync(c => c.Id == request.SupplierId, cancellationToken);

            // The supplier must exist, because its id tags both supplier lines for the statement.
            if (supplier == null)
            {
                throw new InvalidOperationException($"المورد {request.SupplierName} غير موجود.");
            }

            // The reference is built from UTC time to the second, and the type name marks the
            // entry as a wholesale settlement.
            var journal = new JournalEntry(
                $"WHL-{DateTime.UtcNow:yyyyMMddHHmmss}",
                $"تسكير ذهب (اونصة): {request.SupplierName} - {request.Notes}",
                "WholesaleSettlement");

            var supplierAccId = await GetAccountIdAsync(AccountCodes.AccountsPayable, cancellationToken);
            var goldWholesaleAccId = await GetAccountIdAsync(AccountCodes.ClearingAccount, cancellationToken);

            // Exactly one of the four cash amounts receives TotalValue. The currency picks USD or
            // IQD, with any value other than USD treated as IQD, and IsSupplierOwesUs picks debit
            // or credit. Grams always move the opposite way. For example, a USD settlement of 1000
            // and 50 g where the supplier owes us debits the supplier USD 1000 and credits it 50
            // g.
            bool isUsdWholesale = request.SupplierCurrency == "USD";
            decimal wholesaleCustomerDebitUsd = request.IsSupplierOwesUs
                ? (isUsdWholesale ? request.TotalValue : 0m) : 0m;
            decimal wholesaleCustomerCreditUsd = !request.IsSupplierOwesUs
                ? (isUsdWholesale ? request.TotalValue : 0m) : 0m;
            decimal wholesaleCustomerDebitIqd = request.IsSupplierOwesUs
                ? (isUsdWholesale ? 0m : request.TotalValue) : 0m;
            decimal wholesaleCustomerCreditIqd = !request.IsSupplierOwesUs
                ? (isUsdWholesale ? 0m : request.TotalValue) : 0m;
            decimal wholesaleGoldDebitGrams = request.IsSupplierOwesUs ? 0m : request.WeightInGrams;
            decimal wholesaleGoldCreditGrams = request.IsSupplierOwesUs ? request.WeightInGrams : 0m;

            // Supplier account (2100): cash/value leg, recorded at 21K (875).
            journal.AddLine(
                supplierAccId,
                wholesaleCustomerDebitIqd, wholesaleCustomerCreditIqd,
                wholesaleCustomerDebitUsd, wholesaleCustomerCreditUsd,
                0m, 0m, 0m, 0m,
                21, 875m,
                $"تسكير نقد (جملة): {request.SupplierName} - سعر الاونصة {request.PricePerOunceUsd:N2}$ بسعر صرف {request.ExchangeRate:N0}",
                supplier.Id);

            // Supplier account (2100): gold leg — preserves actual karat for statement and profit calculation.
            journal.AddLine(
                supplierAccId,
                0m, 0m, 0m, 0m,
                0m, 0m, wholesaleGoldDebitGrams, wholesaleGoldCreditGrams,
                request.GoldKarat, assetPurity,
                $"تسكير ذهب (جملة): {request.SupplierName} - سعر الاونصة {request.PricePerOunceUsd:N2}$ بسعر صرف {request.ExchangeRate:N0}",
                supplier.Id);

            // Account 1402 (cash/value leg), recorded at 21K (875).
            journal.AddLine(
                goldWholesaleAccId,
                wholesaleCustomerCreditIqd, wholesaleCustomerDebitIqd,
                wholesaleCustomerCreditUsd, wholesaleCustomerDebitUsd,
                0m, 0m, 0m, 0m,
                21, 875m,
                "وسيط تسكير (نقد)");

            // Account 1402 (gold leg) — actual karat for statement and profit calculation.
            journal.AddLine(
                goldWholesaleAccId,
                0m, 0m, 0m, 0m,
                0m, 0m, wholesaleGoldCreditGrams, wholesaleGoldDebitGrams,
                request.GoldKarat, assetPurity,
                "وسيط تسكير (ذهب)");

            // Auto-balance to rounding account (5900)
            var roundAccId = await GetAccountIdAsync(AccountCodes.RoundingDifferences, cancellationToken);
            // The clearing lines swap every debit and credit of the supplier lines, so currency
            // and gram totals already offset. Any residual goes to the rounding account before
            // ValidateBalance checks the entry.
            journal.AutoBalanceWithRoundingAccount(roundAccId);

            journal.ValidateBalance();

            // Saving and commit happen only after the balance check passes, and the new entry's id
            // is what Handle returns.
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journal);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);

            return journal.Id;
        }
        catch (Exception)
        {
            // Any failure inside the transaction, including a missing supplier or account code, is
            // rolled back and rethrown unchanged.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Returns the id of the first chart-of-accounts row with the given code. It throws when none
    /// matches, which inside Handle triggers the rollback.
    /// </summary>
    private async Task<Guid> GetAccountIdAsync(string accountCode, CancellationToken ct)
    {
        var accounts = _unitOfWork.Repository<Domain.Entities.ChartOfAccount>().Query();
        var account = await accounts.FirstOrDefaultAsync(a => a.AccountCode == accountCode, ct);
        if (account == null)
        {
            throw new InvalidOperationException($"Account code {accountCode} not found.");
        }

        return account.Id;
    }
}
