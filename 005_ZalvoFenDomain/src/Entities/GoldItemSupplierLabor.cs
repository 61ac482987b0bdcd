/*
 * Stores a supplier's labor charge for one gold item as an amount and a currency code, validated
 * when it is created and on every update. The constructor and Update both go through Apply, which
 * runs the static Validate before assigning anything. GoldItem reuses IsValidCurrency for its own
 * note fields.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities;

/// <summary>
/// تكلفة الأجرة المصنعية للمورد لكل قطعة — حقل تنبيه داخلي مستقل عن أي حسبة سعر.
/// </summary>
public class GoldItemSupplierLabor : BaseEntity
{
    public const string CurrencyIQD = "IQD";
    public const string CurrencyUSD = "USD";
    public const int MaxCurrencyLength = 10;

    public Guid GoldItemId { get; private set; }

    /// <summary>0 إلى 9999999999999999.99 — منزلتان عشريتان حداً أقصى.</summary>
    public const decimal MaxAmount = 9999999999999999.99m;

    public decimal Amount { get; private set; }
    public string Currency { get; private set; } = CurrencyIQD;

    private GoldItemSupplierLabor() { }

    public GoldItemSupplierLabor(Guid goldItemId, decimal amount, string currency)
    {
        // An empty item id is rejected; other ids are not checked here.
        if (goldItemId == Guid.Empty)
            throw new ArgumentException("معرّف القطعة غير صالح.", nameof(goldItemId));

        GoldItemId = goldItemId;
        Apply(amount, currency);
    }

    public void Update(decimal amount, string currency)
    {
        Apply(amount, currency);
        // Updating also sets IsDeleted back to false, so a soft-deleted record becomes active
        // again.
        IsDeleted = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// An exact, case-sensitive match against the two codes, so null or "usd" is invalid.
    /// </summary>
    public static bool IsValidCurrency(string? currency) =>
        currency is CurrencyIQD or CurrencyUSD;

    public static void Validate(decimal amount, string? currency)
    {
        if (amount < 0)
            throw new ArgumentException("تكلفة الأجرة المصنعية من المورد لا يمكن أن تكون سالبة.");
        if (amount > MaxAmount)
            throw new ArgumentException("تكلفة الأجرة المصنعية من المورد كبيرة جداً.");
        // Allows at most two decimal places: 12.30 passes, while 12.345 rounds to 12.34 and is
        // rejected.
        if (decimal.Round(amount, 2) != amount)
            throw new ArgumentException("تكلفة الأجرة المصنعية من المورد تقبل منزلتين عشريتين كحد أقصى.");
        if (!IsValidCurrency(currency))
            throw new ArgumentException("يجب اختيار عملة الأجرة المصنعية من المورد: دينار أو دولار.");
    }

    private void Apply(decimal amount, string? currency)
    {
        // Validation runs before any assignment, so a rejected call leaves Amount and Currency
        // unchanged, and the null-forgiving operator below relies on that check.
        Validate(amount, currency);
        Amount = amount;
        Currency = currency!;
    }
}
