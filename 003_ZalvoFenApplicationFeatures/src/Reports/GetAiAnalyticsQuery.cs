using ZalvoFen.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Application.Features.Accounting;

namespace ZalvoFen.Application.Features.Reports;

public record GetAiAnalyticsQuery : IRequest<AiAnalyticsDto>;

/// <summary>
/// Builds manager alerts for the cash drawer balance, invoices near the cash limit and dormant
/// high-spending customers.
/// </summary>
public class GetAiAnalyticsHandler : IRequestHandler<GetAiAnalyticsQuery, AiAnalyticsDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetAiAnalyticsHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<AiAnalyticsDto> Handle(GetAiAnalyticsQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);

        var today = DateTime.UtcNow.Date;

        // 1. Get Cash Balance (Real Cash Drawer)
        var accRepo = _unitOfWork.Repository<ChartOfAccount>();
        // The cash box and the cashier drawer; each holds all currencies in its own columns.
        var cashAccCodes = new[] { AccountCodes.Cash, AccountCodes.CashierDrawer };
        var cashAccountIds = await accRepo.Query()
            .Where(a => cashAccCodes.Contains(a.AccountCode))
            .Select(a => a.Id)
            .ToListAsync(cancellationToken);

        var jlRepo = _unitOfWork.Repository<JournalEntryLine>();
        var cashLines = await jlRepo.Query()
            .Where(x => cashAccountIds.Contains(x.AccountId))
            .ToListAsync(cancellationToken);
            
        // Drawer balance is all-time debit minus credit in IQD across the cash accounts, loaded
        // into memory.
        var totalCash = cashLines.Sum(x => x.DebitIQD - x.CreditIQD);

        // Calculate remaining days to max cash
        var MaxCashBalance = ZalvoFen.Domain.Policies.RiskPolicy.MaxCashBalance;
        var remainingCash = MaxCashBalance - totalCash;
            
        int days = 0;
        if (remainingCash > 0)
        {
            // The window covers the 30 full days before today, so today's entries are left out.
            var last30DaysCash = cashLines
                .Where(x => x.CreatedAt >= today.AddDays(-30) && x.CreatedAt < today)
                .Sum(x => x.DebitIQD - x.CreditIQD);
                
            // 9999 stands for "not reached": with no net inflow, the limit cannot be projected.
            if (last30DaysCash <= 0)
            {
                // No recent cash inflow but remaining cash required -> effectively infinity/never
                days = 9999; 
            }
            else
            {
                var avgDaily = last30DaysCash / 30m;
                // Days until the limit at the average daily inflow, truncated. Example: 3,000,000
                // remaining at 150,000 a day gives 20.
                days = avgDaily > 0 ? (int)(remainingCash / avgDaily) : 9999;
            }
        }

        // 2. Check VIP Customers (Last 90 days spent)
        var vipThreshold = today.AddDays(-90);
        // Spending is grouped by counterparty name, so different spellings of one customer count
        // as separate customers. Cancelled (deleted) invoices are excluded.
        var customerSpending = await _unitOfWork.Repository<Invoice>().Query()
            .Where(x => !x.IsDeleted && x.InvoiceDate >= vipThreshold)
            .GroupBy(x => x.CustomerName)
            .Select(g => new
            {
                CustomerName = g.Key,
                TotalSpent = g.Sum(x => x.GrandTotal),
                LastPurchase = g.Max(x => x.InvoiceDate)
            })
            .ToListAsync(cancellationToken);

        var vipCustomers = customerSpending.Where(c => c.TotalSpent > AiAnalyticsThresholds.VipSpendingThreshold).ToList();
        // LastPurchase falls within the last 90 days, so a customer counts as dormant only if
        // DormantVipDays is below 90.
        var dormantVips = vipCustomers
            .Where(vip => (today - vip.LastPurchase).Days > AiAnalyticsThresholds.DormantVipDays)
            .ToList();

        var result = new AiAnalyticsDto();
        // Invoices over the cash limit whose payment is not yet fully recorded.
        var approachingLimitCount = await _unitOfWork.Repository<Invoice>().Query()
            .Where(x => !x.IsDeleted && x.GrandTotal > AiAnalyticsThresholds.CashInvoiceLimit && x.PaymentStatus != InvoicePaymentStatus.Paid)
            .CountAsync(cancellationToken);

        // Alert 1: Hot Cash
        if (totalCash >= MaxCashBalance)
        {
            result.Alerts.Add(new AiAlertDto {
                Icon = "🚨",
                Title = "تحذير: رأس المال في خطر",
                Message = $"السيولة النقدية ({totalCash:N0}) تجاوزت حد الأمان ({MaxCashBalance:N0}). يرجى التوجه للبنك العراقي للتجارة فوراً وإيداعها.",
                Type = "Error"
            });
        }
        else if (days > 0)
        {
            result.Alerts.Add(new AiAlertDto {
                Icon = "💵",
                Title = "مؤشر السيولة اليومية",
                Message = $"التقدير: يُنصح بإيداع نصف رأس المال الحالي في إحدى المصارف المعتمدة خلال {days} يوم عمل أو إيداع مبلغ يومي بسيط لكي يظل الدرج أقل من حد RB.",
                Type = "Info"
            });
        }

        // UI-Integrated Alerts from the Database
        if (approachingLimitCount > 0)
        {
            result.Alerts.Add(new AiAlertDto {
                Icon = "⚠️",
                Title = "فواتير مقتربة من الحد",
                Message = $"يوجد {approachingLimitCount} فواتير بيع تجاوزت حد الـ 3,000,000 دينار وتتطلب تسجيل نقدي (0-3M) وتحويل بنكي (3M+).",
                Type = "Warning"
            });
        }

        // Alert 2: VIP Dormant
        foreach (var vip in dormantVips)
        {
            // Invoices with no counterparty name are grouped under a null key, which is shown with
            // a generic label.
            var vipName = vip.CustomerName ?? "عميل";
            result.Alerts.Add(new AiAlertDto {
                Icon = "💎",
                Title = "فرصة استعادة عميل",
                Message = $"العميل ({vipName}) يعتبر VIP (صرف {vip.TotalSpent:N0}) ولم يشترِ من الصياغة منذ أكثر من 30 يوماً. إرسال عرض خاص الآن سيجعله يعود.",
                Type = "Success"
            });
        }

        return result;
    }
}

/// <summary>
/// Thresholds of the manager alerts; no setting holds them.
/// </summary>
internal static class AiAnalyticsThresholds
{
    // Spending over the last 90 days, in dinars, above which a customer counts as VIP.
    public const decimal VipSpendingThreshold = 10_000_000m;
    // Days without a purchase after which a VIP counts as dormant (the alert says "more than 30 days").
    public const int DormantVipDays = 30;
    // Invoice total, in dinars, above which the alert asks for cash (0-3M) plus bank transfer (3M+).
    public const decimal CashInvoiceLimit = 3_000_000m;
}
