using System.Text.Json.Serialization;

namespace ZalvoFen.Application.Features.Accounting.Queries;

/// <summary>
/// Latest external API gold quote, supplier-settings derivations (selling / buying)
/// and a comparison against the most recent manual price quote.
/// </summary>
public class PriceQuoteRateSummaryDto
{
    /// <summary>
    /// When false, the other Api fields and the values derived from them are unset.
    /// </summary>
    public bool HasApiQuote { get; set; }
    public decimal ApiPriceIqd { get; set; }
    public DateTime? ApiFetchedAtUtc { get; set; }
    public string ApiCurrencyLabel { get; set; } = string.Empty;
    public string ApiNote { get; set; } = string.Empty;

    /// <summary>
    /// Selling IQD/gram, with decimals preserved. Mode 2: raw API price.
    /// Mode 1: API price / USD rate.
    /// </summary>
    [JsonIgnore]
    public decimal SellingIqdPerGram { get; set; }

    /// <summary>IQD amount rounded up to a whole dinar, for form auto-fill.</summary>
    public decimal SellingIqdPerGramRounded { get; set; }
    public string SellingMethodLabel { get; set; } = string.Empty;

    /// <summary>
    /// Buying IQD/gram from supplier settings, with decimals preserved.
    /// Mode 2: ceiling of (raw API * BuyingMarginPercent%).
    /// Mode 1: ceiling of (74 karat price * BuyingMarginPercent%).
    /// </summary>
    [JsonIgnore]
    public decimal BuyingIqdPerGram { get; set; }

    /// <summary>IQD amount rounded up to a whole dinar, for form auto-fill.</summary>
    public decimal BuyingIqdPerGramRounded { get; set; }
    public string BuyingMethodLabel { get; set; } = string.Empty;

    /// <summary>
    /// ManualSellIqdPerGram and ManualQuoteMatchesApi apply only when this is true.
    /// </summary>
    public bool HasManualQuote { get; set; }
    public decimal ManualSellIqdPerGram { get; set; }
    public bool ManualQuoteMatchesApi { get; set; }

    public bool AutoRateEnabled { get; set; }
    public DateTime? AutoRateLastFiredUtc { get; set; }
    public string? AutoRateLastError { get; set; }
}
