using MediatR;

namespace ZalvoFen.Application.Features.Reports;

/// <summary>
/// Every value is nullable, so a caller can leave out the date, the gold price or either rate.
/// </summary>
public class GetSummaryOfAssetsQuery : IRequest<SummaryOfAssetsDto> {
    public DateTime? AsOfDate { get; set; }
    public decimal? CurrentGoldPrice21K { get; set; }
    public decimal? CurrentUsdToIqdRate { get; set; }
    public decimal? CurrentEurToIqdRate { get; set; }
    public bool IsManualGoldPrice { get; set; } = false;
}

public class SummaryOfAssetsDto {
    public DateTime AsOfDateLabel { get; set; }

    // Cash
    public decimal CashIQD { get; set; }
    public decimal CashUSD { get; set; }
    public decimal CashEUR { get; set; }
    public decimal CashGold { get; set; }
    public decimal CashGold24K { get; set; }

    // Receivables (What clients owe us)
    public decimal ReceivablesIQD { get; set; }
    public decimal ReceivablesUSD { get; set; }
    public decimal ReceivablesEUR { get; set; }
    public decimal ReceivablesGold24K { get; set; }
    public int ReceivablesCount { get; set; }

    // Payables (What shop owes to customers)
    public decimal PayablesIQD { get; set; }
    public decimal PayablesUSD { get; set; }
    public decimal PayablesEUR { get; set; }
    public decimal PayablesGold24K { get; set; }
    public int PayablesCount { get; set; }

    // Arwash (Physical Gold Inventory)
    public decimal PhysicalGoldGrossWeight { get; set; }
    public decimal PhysicalGold21KEquivalent { get; set; }
    public decimal ScrapGoldWeight { get; set; }
    public int PhysicalItemCount { get; set; }

    // Labor Balances
    public decimal TotalLaborCostIQD { get; set; }
    public decimal TotalLaborCostUSD { get; set; }

    // Gold Location Breakdown (Store / Safe / Scrap / New Total)
    public GoldLocationDto StoreNew { get; set; } = new();
    public GoldLocationDto BoxNew { get; set; } = new();
    public GoldLocationDto ScrapTotal { get; set; } = new();
    /// <summary>
    /// Computed on every read from StoreNew and BoxNew, so it always reflects their current values;
    /// ScrapTotal is not part of it. Example: 10 g with 3 pieces plus 5 g with 2 pieces gives 15 g
    /// with 5 pieces.
    /// </summary>
    public GoldLocationDto NewTotal => GoldLocationDto.Sum(StoreNew, BoxNew);

    // Net Worth (24K Equivalent)
    public decimal NetGold24K { get; set; }
    public decimal NetIQD { get; set; }
    public decimal NetUSD { get; set; }
    public decimal NetEUR { get; set; }

    // Used exchange rates in the formula
    public decimal GoldPricePerGram21K { get; set; }
    public decimal UsdToIqdRate { get; set; }
    public decimal EurToIqdRate { get; set; }
    public decimal NetWorthIn21K { get; set; } // The "Muathar" net worth

    // Drill-down details
    public Dictionary<string, List<DrillDownDetailDto>> DrillDown { get; set; } = new();

    /// <summary>
    /// Defaults to true, so it stays true unless set to false.
    /// </summary>
    public bool GoldLocationMatchesDate { get; set; } = true;
}

public class GoldLocationDto {
    public decimal Weight { get; set; }
    public decimal Gold21K { get; set; }
    public int Pieces { get; set; }

    /// <summary>
    /// Builds a new instance rather than adding into either argument, so NewTotal never alters
    /// StoreNew or BoxNew. Both arguments are dereferenced, so neither may be null.
    /// </summary>
    public static GoldLocationDto Sum(GoldLocationDto a, GoldLocationDto b) => new() {
        Weight = a.Weight + b.Weight,
        Gold21K = a.Gold21K + b.Gold21K,
        Pieces = a.Pieces + b.Pieces
    };
}

/// <summary>
/// One line behind a summary figure: what it is, its 24k-equivalent gold and the document it comes from.
/// </summary>
public class DrillDownDetailDto
{
    public string Description { get; set; } = string.Empty;
    public decimal AmountGold24K { get; set; }
    public string? Reference { get; set; }
}
