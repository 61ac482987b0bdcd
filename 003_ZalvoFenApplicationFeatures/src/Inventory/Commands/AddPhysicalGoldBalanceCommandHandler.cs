/*
 * Records an admin-entered physical gold opening balance, either as scrap or as new gold, and
 * posts a matching journal entry against capital. The handler checks the role and that today is
 * open, validates weight and karat, and rejects a near-identical opening-balance entry posted in
 * the last ten seconds. It then writes a scrap vault transaction or a zero-cost purchase invoice
 * and records a two-line journal valued at the configured gold rate. All of these share one unit
 * of work and one reference id, and are committed by the final save.
 */
using MediatR;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Inventory.Commands;

/// <summary>
/// MediatR handler that returns true on success and reports every rejection by throwing.
/// </summary>
public class AddPhysicalGoldBalanceCommandHandler : IRequestHandler<AddPhysicalGoldBalanceCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ZalvoFen.Application.Common.Interfaces.IAuthorizationService _auth;
    private readonly IAccountingEngine _accountingEngine;

    public AddPhysicalGoldBalanceCommandHandler(IUnitOfWork unitOfWork, ZalvoFen.Application.Common.Interfaces.IAuthorizationService auth, IAccountingEngine accountingEngine)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
        _accountingEngine = accountingEngine;
    }

    /// <summary>
    /// The role and day checks run before any validation or query, so unauthorized or closed-day
    /// calls do no database work.
    /// </summary>
    public async Task<bool> Handle(AddPhysicalGoldBalanceCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
        await ZalvoFen.Application.Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, cancellationToken);

        if (request.Weight <= 0)
            throw new ArgumentException("Weight must be greater than zero.");

        // Karat is accepted from 1 through 24 inclusive; GetPurity is called only after this range
        // check.
        if (request.Karat <= 0 || request.Karat > 24)
            throw new ArgumentException("Invalid Karat.");

        decimal purity = GoldHelper.GetPurity(request.Karat);

        // Idempotency: reject duplicate submission within 10 seconds
        var recentCutoff = DateTime.UtcNow.AddSeconds(-10);

        // Resolve appropriate gold rate for duplicate validation
        var checkConfig = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);
        // Karats 24, 22 and 18 use their own manual prices and any other karat uses the general
        // manual price; with no configuration row a fixed fallback rate applies.
        decimal checkGoldRate = checkConfig != null ? (request.Karat switch
        {
            24 => checkConfig.ManualGoldPrice24K,
            22 => checkConfig.ManualGoldPrice22K,
            18 => checkConfig.ManualGoldPrice18K,
            _ => checkConfig.ManualGoldPrice
        }) : 100000m;

        // An earlier submission counts as a duplicate when any of its lines has the same gold
        // weight and karat and an IQD debit within 1000 of the expected value. For example, 10 g
        // at a rate of 90,000 matches debits from 899,001 to 900,999.
        var existingOB = await _unitOfWork.Repository<JournalEntry>().Query()
            .Include(x => x.Lines)
            .Where(x => x.Source == "OpeningBalance" && x.EntryDate >= recentCutoff
                && x.Lines.Any(l => l.DebitGold == request.Weight && l.Karat == request.Karat
                    && Math.Abs(l.DebitIQD - request.Weight * checkGoldRate) < 1000))
            .FirstOrDefaultAsync(cancellationToken);

        if (existingOB != null)
            throw new InvalidOperationException("تم تسجيل هذا الرصيد مؤخراً. يرجى الانتظار قبل تكرار العملية.");

        // 1. Determine standard account (1300 for new, 1310 for scrap)
        var goldAccountCode = request.GoldType == "كسر" ? AccountCodes.ScrapGoldInventory : AccountCodes.GoldInventory;
        var goldAccount = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .FirstOrDefaultAsync(a => a.AccountCode == goldAccountCode, cancellationToken);
            
        var capitalAccount = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.Capital, cancellationToken);

        // Both accounts must already exist; nothing has been added to the unit of work at this
        // point, so this throw leaves no partial records.
        if (goldAccount == null || capitalAccount == null)
            throw new InvalidOperationException($"Standard Chart of Accounts is missing {goldAccountCode} or 3100.");

        // The id is "OB-" plus the first 8 hex characters of a new GUID, and it is shared by the
        // vault transaction or invoice and the journal entry.
        string refId = "OB-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        // 2. Pure Vault/Inventory Physical logic (0 IQD Valuation)
        if (request.GoldType == "كسر")
        {
            // Scrap Gold
            var transaction = new ScrapVaultTransaction(
                request.Karat,
                purity,
                request.Weight,
                "إضافة رصيد",
                $"{refId} - {request.Notes}"
            );
            await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(transaction);
        }
        else
        {
            // New Gold (Inventory / Counter)
            var supplier = await _unitOfWork.Repository<Supplier>().Query()
                .FirstOrDefaultAsync(s => s.Name == "رصيد افتتاحي", cancellationToken);
                
            if (supplier == null)
            {
                supplier = new Supplier("رصيد افتتاحي", "", "");
                await _unitOfWork.Repository<Supplier>().AddAsync(supplier);
                // The supplier is saved early so that its Id is populated before the invoice below
                // references it.
                await _unitOfWork.SaveChangesAsync(cancellationToken); // Need supplier ID
            }

            // The invoice and its item carry zero monetary values, so inventory gains weight
            // without a purchase cost.
            var invoice = new PurchaseInvoice(refId, supplier.Id, supplier.Name, "IQD", 0m, "رصيد ذهب فيزيائي", "GoldAccount");
            invoice.AddItem("ذهب جديد", request.Karat, purity, request.Weight, 0m, 0m, "IQD", false, 0, 0m);
            await _unitOfWork.Repository<PurchaseInvoice>().AddAsync(invoice);
        }

        // 3. Financial Posting (Computed at Configured Gold Rate)
        var config = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);
        
        decimal goldRate = config != null ? (request.Karat switch
        {
            24 => config.ManualGoldPrice24K,
            22 => config.ManualGoldPrice22K,
            18 => config.ManualGoldPrice18K,
            _ => config.ManualGoldPrice
        }) : 100000m;
        // For example, 10 g at a 22K price of 90,000 gives 900,000 IQD.
        decimal valueIQD = request.Weight * goldRate;

        // The debit and credit lines mirror each other in both IQD and gold weight, so the entry
        // balances in both units.
        var lines = new List<OpeningBalanceItem>
        {
            new OpeningBalanceItem
            {
                AccountId = goldAccount.Id,
                DebitIQD = valueIQD,
                CreditIQD = 0m,
                DebitGold = request.Weight,
                CreditGold = 0m,
                Karat = request.Karat,
                Purity = purity
            },
            new OpeningBalanceItem
            {
                AccountId = capitalAccount.Id,
                DebitIQD = 0m,
                CreditIQD = valueIQD,
                DebitGold = 0m,
                CreditGold = request.Weight,
                Karat = request.Karat,
                Purity = purity
            }
        };

        // The journal date is the current UTC time, which is what the ten-second duplicate check
        // compares against.
        await _accountingEngine.RecordCustomJournalEntryAsync(
            DateTime.UtcNow,
            refId,
            "OpeningBalance",
            $"رصيد افتتاحي {(request.GoldType == "كسر" ? "كسر" : "جديد")} عيار {request.Karat} - {request.Notes}",
            lines,
            cancellationToken
        );

        // This save persists the vault transaction or invoice together with any other changes
        // tracked by the same unit of work.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return true;
    }
}
