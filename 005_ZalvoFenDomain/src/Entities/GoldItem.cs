/*
 * Models one inventory piece, or a bulk tray of many pieces, with weights, purity, costs and a
 * location status that decides what may happen to it. Sales go through a reservation:
 * ReserveForSale holds the item for a session after first dropping any hold older than 15 minutes,
 * and ConfirmSale, ReleaseReservation or ForceReleaseReservation end that hold. Single items are
 * then marked Sold, while trays return to stock and are drawn down by DeductBulkSale, which marks
 * them Sold once empty. AddBulkRestock and PrepareForRestock bring stock back, and UpdateDetails
 * edits fields in place, rescaling the purchase price when net weight changes.
 */
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Domain.Entities;

/// <summary>
/// Represents a physical gold item in inventory, identified by a unique barcode or tag ID.
/// </summary>
public class GoldItem : BaseEntity
{
    public string Barcode { get; private set; }
    public string ProductName { get; private set; }
    public string ItemType { get; private set; }
    public int Karat { get; private set; } // Karat (e.g. 18, 21, 24)
    public decimal Purity { get; private set; } // Parts per 1000 (e.g. 750 for 18 karat gold)
    public decimal GrossWeight { get; private set; } // in grams
    public decimal NetWeight { get; private set; } // in grams
    /// <summary>
    /// Used as a per-gram rate: CalculatePriceForWeight multiplies it by weight, and AddBulkRestock
    /// keeps it as a weighted average per gram.
    /// </summary>
    public decimal LaborCost { get; private set; }
    /// <summary>
    /// Added once per price calculation regardless of weight, as is ProfitMargin.
    /// </summary>
    public decimal StoneCost { get; private set; }
    public decimal ProfitMargin { get; private set; }
    public string SupplierName { get; private set; }
    public LocationStatus LocationStatus { get; private set; }

    /// <summary>
    /// Total cost of the stock on hand; DeductBulkSale lowers it in proportion to net weight sold,
    /// while AddBulkRestock and UpdateDetails raise or rescale it.
    /// </summary>
    public decimal PurchasePrice { get; private set; }
    /// <summary>
    /// Per-gram rate used to price stock when there is no existing net weight to scale
    /// PurchasePrice from.
    /// </summary>
    public decimal PurchaseGoldRate { get; private set; }
    
    // Silver Tray (Bulk Item) Support
    public bool IsBulkItem { get; private set; }
    /// <summary>
    /// For trays, the number of pieces left; the constructor requires single items to start with at
    /// least one.
    /// </summary>
    public int PieceCount { get; private set; }
    
    // Sales Reservation Support for Multi-User POS
    public Guid? ReservedBySessionId { get; private set; }
    /// <summary>
    /// The four Reserved fields are set together by ReserveForSale and cleared together whenever a
    /// reservation ends; ReservedAt is in UTC and feeds the expiry check.
    /// </summary>
    public DateTime? ReservedAt { get; private set; }
    public int? ReservedQuantity { get; private set; }
    public decimal? ReservedWeight { get; private set; }

    /// <summary>
    /// Optional note of the supplier's labor charge, kept apart from the price fields and set only
    /// through AttachSupplierLaborNote.
    /// </summary>
    public decimal? SupplierLaborAmount { get; private set; }
    public string? SupplierLaborCurrency { get; private set; }

    public void AttachSupplierLaborNote(decimal? amount, string? currency)
    {
        // The pair is stored only for a positive amount with IQD or USD; any other input,
        // including zero or null, clears both, so the two fields are set or null together. The
        // two-decimal and maximum checks of GoldItemSupplierLabor.Validate are not applied here.
        if (amount.HasValue
            && amount.Value > 0
            && GoldItemSupplierLabor.IsValidCurrency(currency))
        {
            SupplierLaborAmount = amount.Value;
            SupplierLaborCurrency = currency;
        }
        else
        {
            SupplierLaborAmount = null;
            SupplierLaborCurrency = null;
        }
    }
    
    // Parameterless constructor for EF Core
    private GoldItem() { } 

    public GoldItem(
        string barcode,
        string productName,
        string itemType,
        int karat,
        decimal purity,
        decimal grossWeight,
        decimal netWeight,
        decimal laborCost,
        decimal stoneCost,
        decimal profitMargin,
        string supplierName,
        decimal purchasePrice = 0,
        decimal purchaseGoldRate = 0,
        bool isBulkItem = false,
        int pieceCount = 1,
        LocationStatus locationStatus = LocationStatus.InVault)
    {
        // Bulk trays may start empty, so zero gross, net and piece count pass for them while
        // single items need positive values; negatives fail either way.
        if (string.IsNullOrWhiteSpace(barcode))
            throw new ArgumentException("Barcode cannot be empty.", nameof(barcode));
            
        if (!isBulkItem && grossWeight <= 0)
            throw new ArgumentException("Gross weight must be positive for non-bulk items.", nameof(grossWeight));
        if (grossWeight < 0)
            throw new ArgumentException("Gross weight cannot be negative.", nameof(grossWeight));
            
        if (!isBulkItem && netWeight <= 0)
            throw new ArgumentException("Net weight must be positive for non-bulk items.", nameof(netWeight));
        // Net can never exceed gross, e.g. gross 12.5 with net 12.8 throws.
        if (netWeight < 0 || netWeight > grossWeight)
            throw new ArgumentException("Net weight cannot be negative and cannot exceed gross weight.", nameof(netWeight));
            
        if (karat <= 0 || karat > 24)
            throw new ArgumentException("Karat must be between 1 and 24.", nameof(karat));
        // Purity is in parts per thousand, so 1000 is the accepted upper bound.
        if (purity <= 0 || purity > 1000) // Max is 1000 for solid gold
            throw new ArgumentException("Purity must be between 0 and 1000.", nameof(purity));
            
        if (laborCost < 0)
            throw new ArgumentException("Labor cost cannot be negative.", nameof(laborCost));
        if (stoneCost < 0)
            throw new ArgumentException("Stone cost cannot be negative.", nameof(stoneCost));
        if (profitMargin < 0)
            throw new ArgumentException("Profit margin cannot be negative.", nameof(profitMargin));
            
        if (!isBulkItem && pieceCount <= 0)
            throw new ArgumentException("Piece count must be positive for non-bulk items.", nameof(pieceCount));
        if (pieceCount < 0)
            throw new ArgumentException("Piece count cannot be negative.", nameof(pieceCount));

        Barcode = barcode;
        // A null product name, item type or supplier becomes an empty string instead of throwing.
        ProductName = productName ?? string.Empty;
        ItemType = itemType ?? string.Empty;
        Karat = karat;
        Purity = purity;
        GrossWeight = grossWeight;
        NetWeight = netWeight;
        LaborCost = laborCost;
        StoneCost = stoneCost;
        ProfitMargin = profitMargin;
        SupplierName = supplierName ?? string.Empty;
        LocationStatus = locationStatus;
        PurchasePrice = purchasePrice;
        PurchaseGoldRate = purchaseGoldRate;
        IsBulkItem = isBulkItem;
        PieceCount = pieceCount;
    }

    public decimal CalculatePrice(decimal currentGoldPricePerGram)
    {
        // Prices the whole item at its current net weight.
        return CalculatePriceForWeight(currentGoldPricePerGram, NetWeight);
    }

    public decimal CalculatePriceForWeight(decimal currentGoldPricePerGram, decimal weight)
    {
        // Example: 10 g at 80 per gram with labor 5 per gram, stone 20 and margin 30 gives 800 +
        // 50 + 20 + 30 = 900.
        decimal goldValue = weight * currentGoldPricePerGram;
        decimal laborValue = LaborCost * weight;
        return goldValue + laborValue + StoneCost + ProfitMargin;
    }

    public void UpdateLaborCost(decimal newLaborCost)
    {
        if (newLaborCost < 0)
            throw new ArgumentException("Labor cost cannot be negative.");
            
        LaborCost = newLaborCost;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkAsSold()
    {
        // Clears every reservation field as well, so a sold item keeps no session hold.
        LocationStatus = LocationStatus.Sold;
        ReservedBySessionId = null;
        ReservedAt = null;
        ReservedQuantity = null;
        ReservedWeight = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Resets Reserved → InVault when a reservation is older than <paramref name="maxAge"/> (see <see cref="IsReservationExpired"/>).
    /// </summary>
    public void ClearExpiredReservation(TimeSpan maxAge)
    {
        // Does nothing unless the item is Reserved, has a ReservedAt, and that time is more than
        // maxAge old.
        if (!IsReservationExpired(maxAge))
            return;
        LocationStatus = LocationStatus.InVault;
        ReservedBySessionId = null;
        ReservedAt = null;
        ReservedQuantity = null;
        ReservedWeight = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reserves the item for a sale session. Only available for items in correct states.
    /// For non-bulk items, quantity must be 1 and weight must not exceed NetWeight.
    /// For bulk items, quantity and weight must be within available limits.
    /// </summary>
    public void ReserveForSale(Guid sessionId, int quantity, decimal weight)
    {
        // Drops a hold older than 15 minutes first, so an abandoned session no longer blocks a new
        // one; a fresher hold leaves the status Reserved and the check below throws, even for the
        // same session.
        ClearExpiredReservation(TimeSpan.FromMinutes(15));

        // Only InVault, InShowroom and Scrap items can be reserved.
        if (LocationStatus != LocationStatus.InVault && LocationStatus != LocationStatus.InShowroom && LocationStatus != LocationStatus.Scrap)
            throw new InvalidOperationException($"لا يمكن حجز صنف بحالة {LocationStatus}. يجب أن يكون في الخزنة أو المعرض أو سكراب.");

        if (IsBulkItem)
        {
            if (quantity <= 0)
                throw new ArgumentException("Quantity must be positive.", nameof(quantity));
            // For a tray, quantity and weight are each checked against the whole remaining stock,
            // e.g. 3 pieces and 4.2 g from a tray of 10 pieces and 30 g pass.
            if (quantity > PieceCount)
                throw new ArgumentException("Cannot reserve more pieces than available.");
            if (weight <= 0)
                throw new ArgumentException("Weight must be positive.", nameof(weight));
            if (weight > NetWeight)
                throw new ArgumentException("Cannot reserve more weight than available.");
        }
        else
        {
            // A single item is reserved as one piece, and any weight above zero up to NetWeight
            // passes.
            if (quantity != 1)
                throw new ArgumentException("Non-bulk items must have quantity = 1.", nameof(quantity));
            if (weight <= 0 || weight > NetWeight)
                throw new ArgumentException("Invalid weight for non-bulk item.", nameof(weight));
        }

        // The status and all four reservation fields are written together; ConfirmSale and
        // ReleaseReservation later compare ReservedBySessionId with the caller's session.
        LocationStatus = LocationStatus.Reserved;
        ReservedBySessionId = sessionId;
        ReservedAt = DateTime.UtcNow;
        ReservedQuantity = quantity;
        ReservedWeight = weight;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Releases a reservation — always returns to InVault.
    /// </summary>
    public void ReleaseReservation(Guid sessionId)
    {
        // Releasing an item that is not Reserved is a no-op rather than an error, while a hold
        // owned by another session throws.
        if (LocationStatus != LocationStatus.Reserved) return;

        if (ReservedBySessionId != sessionId)
            throw new InvalidOperationException("لا يمكن تحرير عنصر تم حجزه بجلسة أخرى.");

        ForceReleaseReservation();
    }

    /// <summary>
    /// Force release used by cleanup jobs — always returns to InVault.
    /// </summary>
    public void ForceReleaseReservation()
    {
        // Skips the session check, so any caller can clear a hold; an item that is not Reserved is
        // left untouched.
        if (LocationStatus != LocationStatus.Reserved) return;

        LocationStatus = LocationStatus.InVault;
        ReservedBySessionId = null;
        ReservedAt = null;
        ReservedQuantity = null;
        ReservedWeight = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public bool IsReservedBy(Guid sessionId)
    {
        // True only while the item is Reserved and the stored session matches; an expired hold
        // that has not yet been cleared still counts.
        return LocationStatus == LocationStatus.Reserved && ReservedBySessionId == sessionId;
    }

    public bool IsReservationExpired(TimeSpan maxAge)
    {
        // An item that is not Reserved, or has no ReservedAt, never counts as expired; the age is
        // measured against the current UTC time with a strict greater-than.
        if (LocationStatus != LocationStatus.Reserved || !ReservedAt.HasValue) return false;
        return (DateTime.UtcNow - ReservedAt.Value) > maxAge;
    }

    public void ConfirmSale(Guid sessionId)
    {
        // Needs a live reservation by this same session; if an expired hold was already cleared,
        // this throws.
        if (LocationStatus != LocationStatus.Reserved)
            throw new InvalidOperationException("لا يمكن تأكيد بيع صنف غير محجوز.");

        if (ReservedBySessionId != sessionId)
            throw new InvalidOperationException("لا يمكن تأكيد بيع حجز جلسة أخرى.");

        // A bulk tray goes back to stock so DeductBulkSale can take the sold pieces and close it when
        // empty; a single item is sold whole. The clearing below releases the reservation either way.
        if (IsBulkItem)
            LocationStatus = LocationStatus.InVault;
        else
            MarkAsSold();
        ReservedBySessionId = null;
        ReservedAt = null;
        ReservedQuantity = null;
        ReservedWeight = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates the LocationStatus directly without clearing reservation.
    /// </summary>
    public void UpdateStatus(LocationStatus newStatus)
    {
        // Any status can be set here, including Reserved without session data, and the existing
        // reservation fields are left as they are.
        LocationStatus = newStatus;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Deducts a sale from a bulk (Silver Tray) item.
    /// Returns whether the tray was fully consumed and marked as sold, and the leftover weight swept into this sale.
    /// </summary>
    public (bool fullyConsumed, decimal leftoverWeight) DeductBulkSale(int piecesSold, decimal grossWeightSold, decimal netWeightSold)
    {
        // Only trays that are not Sold can be drawn down, and pieces and net weight sold must each
        // be positive and no more than what remains.
        if (!IsBulkItem)
            throw new InvalidOperationException("Cannot deduct bulk sale from a non-bulk item.");
        if (LocationStatus == LocationStatus.Sold)
            throw new InvalidOperationException("Cannot deduct from a sold item.");

        if (piecesSold <= 0)
            throw new ArgumentException("Pieces sold must be positive.", nameof(piecesSold));
        if (piecesSold > PieceCount)
            throw new ArgumentException("Cannot sell more pieces than available in the bulk item.");
            
        if (netWeightSold <= 0)
            throw new ArgumentException("Net weight sold must be positive.", nameof(netWeightSold));
        if (netWeightSold > NetWeight)
            throw new ArgumentException("الوزن المباع يتجاوز الوزن المتوفر في الصينية.");
            
        // Calculate corresponding gross weight deduction (assuming the bulk tray uses the same alloy)
        decimal derivedGrossSold = NetWeight > 0
            ? netWeightSold * (GrossWeight / NetWeight)
            : netWeightSold; // Fallback
        // Gross weight removed is derived from the net weight sold at the tray's current
        // gross-to-net ratio, e.g. gross 110, net 100 and net sold 20 give 20 × 1.1 = 22 g, capped
        // at the remaining gross.
        if (derivedGrossSold > GrossWeight)
            derivedGrossSold = GrossWeight;

        decimal purchaseDeduction = NetWeight > 0
            ? netWeightSold / NetWeight * PurchasePrice
            : 0m;

        // Cost leaves in proportion to net weight: with net 100 and purchase price 500, selling 20
        // g removes 20 / 100 × 500 = 100, leaving price 400, net 80 and gross 88.
        PieceCount -= piecesSold;
        GrossWeight -= derivedGrossSold;
        NetWeight -= netWeightSold;
        PurchasePrice -= purchaseDeduction;

        // Exact-threshold leftover: if no pieces remain and the remaining weight is at most 0.5g, sweep it into this sale
        // to avoid permanently locking small ghost weights.
        decimal actualLeftoverSweep = 0m;

        // Any net weight below zero is counted as swept into this sale, and the figures are
        // floored at zero.
        if (NetWeight < 0)
        {
            actualLeftoverSweep = -NetWeight;
            NetWeight = 0;
        }

        if (GrossWeight < 0)
            GrossWeight = 0;
        if (PieceCount < 0)
            PieceCount = 0;

        // With no pieces left, a remainder of at most 0.5 g is swept in and the tray is closed as
        // Sold, e.g. selling the last 2 pieces as 9.7 g from 10 g returns (true, 0.3). A remainder
        // above 0.5 g, such as 0.8 g, leaves the tray unsold with zero pieces and returns (false,
        // 0).
        if (PieceCount <= 0 && NetWeight <= 0.5m && NetWeight > 0)
        {
            actualLeftoverSweep += NetWeight;
            PieceCount = 0;
            GrossWeight = 0;
            NetWeight = 0;
            MarkAsSold();
        }
        else if (PieceCount <= 0 && NetWeight <= 0)
        {
            // Exactly empty: every figure is zeroed and the tray is closed as Sold.
            PieceCount = 0;
            GrossWeight = 0;
            NetWeight = 0;
            MarkAsSold();
        }
        else if (PieceCount == 0 && NetWeight == 0)
        {
            MarkAsSold();
        }

        UpdatedAt = DateTime.UtcNow;
        // fullyConsumed reports whether one of the branches above marked the tray Sold.
        return (LocationStatus == LocationStatus.Sold, actualLeftoverSweep);
    }

    /// <summary>
    /// Prepares a sold single item for restock by reactivating it.
    /// Used when a customer returns a non-bulk item.
    /// </summary>
    public void PrepareForRestock()
    {
        // Only a Sold item moves back to InVault; any other status is left as is, and no weight or
        // reservation data changes.
        if (LocationStatus == LocationStatus.Sold)
        {
            LocationStatus = LocationStatus.InVault;
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Restocks or adds weight back to a bulk (Silver Tray) item (e.g. items returned or purchased from supplier).
    /// </summary>
    public void AddBulkRestock(int piecesAdded, decimal grossWeightAdded, decimal netWeightAdded, decimal laborCostAdded = 0, decimal purchasePriceAdded = 0, bool reopenIfSold = true)
    {
        // The added amounts must be positive, with net not above gross; laborCostAdded is a total
        // for the added stock, not a per-gram rate.
        if (!IsBulkItem)
            throw new InvalidOperationException("Cannot restock bulk items on a non-bulk item.");
            
        if (piecesAdded <= 0)
            throw new ArgumentException("Pieces added must be positive.", nameof(piecesAdded));
        if (grossWeightAdded <= 0)
            throw new ArgumentException("Gross weight added must be positive.", nameof(grossWeightAdded));
        if (netWeightAdded <= 0)
            throw new ArgumentException("Net weight added must be positive.", nameof(netWeightAdded));
        if (netWeightAdded > grossWeightAdded)
            throw new ArgumentException("Net weight added cannot exceed gross weight added.");
        if (laborCostAdded < 0)
            throw new ArgumentException("Labor cost added cannot be negative.");

        // A sold tray reopens to InVault by default, and throws instead when reopenIfSold is
        // false.
        if (LocationStatus == LocationStatus.Sold)
        {
            if (reopenIfSold)
            {
                LocationStatus = LocationStatus.InVault;
            }
            else
            {
                throw new InvalidOperationException("لا يمكن إعادة تزويد صينية مباعة. يجب إنشاء صينية جديدة بدلاً من ذلك.");
            }
        }

        // Calculate weighted average labor cost per gram
        decimal totalWeight = NetWeight + netWeightAdded;
        // This runs before the weights are increased, so NetWeight here is still the old stock.
        // Labor stays a per-gram average: 50 g at 2 per gram plus 50 g with a labor total of 300
        // gives (100 + 300) / 100 = 4.
        if (totalWeight > 0)
        {
            LaborCost = ((LaborCost * NetWeight) + laborCostAdded) / totalWeight;
        }
        else
        {
            LaborCost = laborCostAdded / netWeightAdded;
        }

        // An explicit purchase amount is added. Otherwise the existing price is scaled by the
        // weight growth, e.g. 400 for 80 g plus 20 g becomes 400 × 100 / 80 = 500, and an empty
        // tray is priced at PurchaseGoldRate per gram of the new total.
        if (purchasePriceAdded > 0)
        {
            PurchasePrice += purchasePriceAdded;
        }
        else if (totalWeight > 0)
        {
            if (NetWeight > 0)
            {
                PurchasePrice = PurchasePrice * (totalWeight / NetWeight);
            }
            else
            {
                PurchasePrice = totalWeight * PurchaseGoldRate;
            }
        }

        // Counts and weights are added only after the cost figures, which need the old NetWeight.
        PieceCount += piecesAdded;
        GrossWeight += grossWeightAdded;
        NetWeight += netWeightAdded;
        
        UpdatedAt = DateTime.UtcNow;
    }

    public void EnsureEditableForInventoryAdjustment()
    {
        // Adjustment is refused for Sold, Reserved, Scrap and Archived items. UpdateDetails does
        // not call this itself, so the check applies only where a caller runs it first.
        if (LocationStatus is LocationStatus.Sold or LocationStatus.Reserved or LocationStatus.Scrap or LocationStatus.Archived)
            throw new InvalidOperationException($"لا يمكن تعديل وزن أو عيار القطعة ({Barcode}) لأن حالتها {LocationStatus}. التعديل مسموح فقط للقطع الموجودة في الخزنة أو المعرض.");
    }

    /// <summary>
    /// Each null argument leaves its field unchanged, and each supplied value is validated and then
    /// assigned in the order below.
    /// </summary>
    public void UpdateDetails(
        decimal? grossWeight,
        decimal? netWeight,
        int? karat,
        decimal? purity,
        decimal? laborCost,
        decimal? stoneCost,
        decimal? profitMargin,
        decimal? purchasePrice,
        string? productName = null,
        string? itemType = null,
        string? supplierName = null,
        int? pieceCount = null)
    {
        if (grossWeight.HasValue)
        {
            if (grossWeight.Value < 0)
                throw new ArgumentException("الوزن الإجمالي لا يمكن أن يكون سالباً.");
            // Zero gross weight is allowed only for trays.
            if (grossWeight.Value == 0 && !IsBulkItem)
                throw new ArgumentException("الوزن الإجمالي يجب أن يكون أكبر من صفر للقطع المفردة.");
            GrossWeight = grossWeight.Value;
        }
        
        if (netWeight.HasValue)
        {
            if (netWeight.Value < 0)
                throw new ArgumentException("الوزن الصافي لا يمكن أن يكون سالباً.");
            if (netWeight.Value == 0 && !IsBulkItem)
                throw new ArgumentException("الوزن الصافي يجب أن يكون أكبر من صفر للقطع المفردة.");
                
            // Net is checked against the new gross when one is passed, and otherwise against the
            // current gross.
            decimal maxWeight = grossWeight.HasValue ? grossWeight.Value : GrossWeight;
            if (netWeight.Value > maxWeight)
                throw new ArgumentException("الوزن الصافي لا يمكن أن يتجاوز الوزن الإجمالي.");

            // A changed net weight rescales the cost by the ratio before NetWeight is overwritten,
            // e.g. price 500 at 10 g becomes 400 at 8 g; from zero weight, the new weight is
            // priced at PurchaseGoldRate per gram.
            if (netWeight.Value != NetWeight)
            {
                if (NetWeight > 0)
                {
                    PurchasePrice = PurchasePrice * (netWeight.Value / NetWeight);
                }
                else
                {
                    PurchasePrice = netWeight.Value * PurchaseGoldRate;
                }
            }
            NetWeight = netWeight.Value;
        }
            
        if (karat.HasValue)
        {
            if (karat.Value <= 0 || karat.Value > 24)
                throw new ArgumentException("Karat must be between 1 and 24.");
            // Changing karat without a purity looks up the matching purity with
            // GoldHelper.TryGetPurity and throws if none is found; a supplied purity is applied
            // below instead.
            if (karat.Value != Karat && !purity.HasValue)
            {
                if (!Common.GoldHelper.TryGetPurity(karat.Value, out var derived))
                    throw new ArgumentException($"عيار غير معروف ({karat.Value}). لا يمكن تحديد النقاوة المطابقة له.");
                Purity = derived;
            }

            Karat = karat.Value;
        }
            
        if (purity.HasValue)
        {
            if (purity.Value <= 0 || purity.Value > 1000)
                throw new ArgumentException("Purity must be between 0 and 1000.");
            Purity = purity.Value;
        }
            
        if (laborCost.HasValue)
        {
            if (laborCost.Value < 0)
                throw new ArgumentException("Labor cost cannot be negative.");
            LaborCost = laborCost.Value;
        }
            
        if (stoneCost.HasValue)
        {
            if (stoneCost.Value < 0)
                throw new ArgumentException("Stone cost cannot be negative.");
            StoneCost = stoneCost.Value;
        }
            
        if (profitMargin.HasValue)
        {
            if (profitMargin.Value < 0)
                throw new ArgumentException("Profit margin cannot be negative.");
            ProfitMargin = profitMargin.Value;
        }
            
        // An explicit purchase price is applied after the net-weight rescale and replaces its
        // result.
        if (purchasePrice.HasValue)
        {
            if (purchasePrice.Value < 0)
                throw new ArgumentException("Purchase price cannot be negative.");
            PurchasePrice = purchasePrice.Value;
        }
        
        if (pieceCount.HasValue)
        {
            // Zero is accepted here for any item, bulk or not.
            if (pieceCount.Value < 0)
                throw new ArgumentException("Piece count cannot be negative.");
            PieceCount = pieceCount.Value;
        }

        // Null or empty strings keep the current names, so this method cannot clear a name.
        if (!string.IsNullOrEmpty(productName))
            ProductName = productName;

        if (!string.IsNullOrEmpty(itemType))
            ItemType = itemType;

        if (!string.IsNullOrEmpty(supplierName))
            SupplierName = supplierName;
            
        UpdatedAt = DateTime.UtcNow;
    }
}
