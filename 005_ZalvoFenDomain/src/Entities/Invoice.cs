/*
 * Models point-of-sale records for gold sales: an Invoice with its InvoiceItem lines, return
 * receipts with their items, and trade-in receipts with incoming and outgoing pieces. An Invoice
 * keeps running totals. AddItem and AddBulkItem raise them line by line, ApplyDiscount rescales
 * them, and the two rebuild methods recompute them from SaleItems. Payment state lives in
 * AmountPaid and PaymentStatus. RefreshPaymentStatus derives the status by comparing AmountPaid
 * with ActiveGrandTotal, which is worked out from the lines' return flags on every read. For a
 * partial return, the line's MarkAsReturned runs first; ApplyPartialReturn then lowers AmountPaid
 * and marks the whole invoice returned once every line is returned.
 */
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Domain.Entities
{
    public class Invoice : BaseEntity
    {
        /// <summary>
        /// Source for every derived figure (ActiveGrandTotal, TotalProfitMargin, GetItemNetValue).
        /// RemoveItem changes it without touching the stored totals, and only the two rebuild
        /// methods recompute those totals from it.
        /// </summary>
        public List<InvoiceItem> SaleItems { get; private set; } = new();
        /// <summary>
        /// Default payment method string, kept until SetPaymentDetails replaces it.
        /// </summary>
        public string PaymentMethod { get; private set; } = "نقدي";
        /// <summary>
        /// Stays IQD unless SetPaymentDetails is given another code; no amount is converted here.
        /// </summary>
        public string InvoiceCurrency { get; private set; } = "IQD";

        // This constructor is required by EF Core
        private Invoice() { }

        public string InvoiceNumber { get; private set; }
        /// <summary>
        /// Set once in the public constructor from DateTime.UtcNow, so it holds a UTC timestamp.
        /// </summary>
        public DateTime InvoiceDate { get; private set; }

        /// <summary>
        /// Null unless the caller passes an id; the name and phone are stored as given, without
        /// checks.
        /// </summary>
        public Guid? CustomerId { get; private set; }
        public string CustomerName { get; private set; }
        public string CustomerPhone { get; private set; }

        /// <summary>
        /// Set only by MarkAsReturned. Once true, ActiveGrandTotal and OutstandingAmount read zero
        /// and RefreshPaymentStatus reports Paid.
        /// </summary>
        public bool IsReturned { get; private set; } = false;
        public DateTime? ReturnDate { get; private set; }

        /// <summary>
        /// These four component totals grow with each AddItem or AddBulkItem. Profit margin has no
        /// running total and is read from the lines through TotalProfitMargin.
        /// </summary>
        public decimal TotalGoldValue { get; private set; }
        public decimal TotalLabor { get; private set; }
        public decimal TotalStones { get; private set; }
        public decimal TotalVAT { get; private set; }
        /// <summary>
        /// Non-zero only after ApplyDiscount, and both rebuild methods reset it to zero.
        /// GetItemNetValue spreads GrandTotal across the lines only while this is positive.
        /// </summary>
        public decimal DiscountAmount { get; private set; }
        /// <summary>
        /// Sum of the rounded line totals as items are added, later replaced by ApplyDiscount or by
        /// the rebuild methods.
        /// </summary>
        public decimal GrandTotal { get; private set; }
        public decimal RoundingDifference { get; private set; } // فرق التقريب المسجل من الفاتورة

        /// <summary>إجمالي هامش الربح لكل قطع الفاتورة — محسوب من البنود.</summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal TotalProfitMargin => SaleItems.Sum(x => x.ProfitMargin);

        /// <summary>
        /// المبلغ المدفوع.
        /// المبلغ المتبقي = ActiveGrandTotal − AmountPaid (محسوب عند الاستدعاء).
        /// </summary>
        public decimal AmountPaid { get; private set; }

        /// <summary>
        /// حالة دفع الفاتورة مشتقة من AmountPaid مقارنةً بالإجمالي الفعّال.
        /// </summary>
        public InvoicePaymentStatus PaymentStatus { get; private set; } = InvoicePaymentStatus.Unpaid;

        // --- حقول إضافية للعرض والربحية ---

        /// <summary>
        /// الإجمالي الفعّال: يساوي GrandTotal إذا لم تُسترجع الفاتورة.
        /// في حالة الاسترجاع الكامل: يساوي صفر. في حالة جزئي: يُحسب تناسبياً من TotalAmount للبنود غير المسترجعة.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal ActiveGrandTotal
        {
            // Spreads GrandTotal, discount included, over the lines not yet returned, in
            // proportion to their TotalAmount. Example: lines of 600 and 400, GrandTotal 950 after
            // a discount, and the 400 line returned. activeRaw is 600, and the result is 950 × 600
            // / 1000 = 570.
            get
            {
                // Also returns zero for an invoice with no lines, because Any finds no active
                // line.
                if (IsReturned || !SaleItems.Any(x => !x.IsReturned)) return 0m;

                var originalTotal = SaleItems.Sum(x => x.TotalAmount);
                // Guards the division below against a zero or negative original total.
                if (originalTotal <= 0m) return 0m;

                var activeRaw = SaleItems.Where(x => !x.IsReturned).Sum(x => x.TotalAmount);
                if (activeRaw <= 0m) return 0m;
                // With nothing returned, the stored GrandTotal is used as is, so the proportion
                // adds no rounding.
                if (activeRaw >= originalTotal) return GrandTotal;

                var proportional = GoldHelper.RoundMonetaryValue(GrandTotal * activeRaw / originalTotal);
                // Caps the rounded share so it never exceeds GrandTotal.
                return Math.Min(GrandTotal, proportional);
            }
        }

        /// <summary>
        /// المبلغ المسترجع من الفاتورة الأصل.
        /// مشتق من GrandTotal - ActiveGrandTotal.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal ReturnedTotal => Math.Max(0m, GrandTotal - ActiveGrandTotal);

        /// <summary>
        /// المبلغ المتبقي المتوجب دفعه من الفاتورة.
        /// يحسب دائماً من ActiveGrandTotal لتجنب تخزين رقم مشتق.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal OutstandingAmount => IsReturned ? 0m : Math.Max(0m, ActiveGrandTotal - AmountPaid);

        /// <summary>
        /// إجمالي المبلغ الذي دُفع مقابل قطعة محددة في هذه الفاتورة.
        /// محسوب بدقة = نسبة التوزيع النسبي × GrandTotal.
        /// </summary>
        public decimal GetItemNetValue(Guid goldItemId)
        {
            // If several lines share this GoldItemId, only the first one is considered.
            var item = SaleItems.FirstOrDefault(x => x.GoldItemId == goldItemId);
            // An id with no line on this invoice yields zero rather than an error.
            if (item == null) return 0m;

            var totalSalesAmount = SaleItems.Sum(x => x.TotalAmount);
            // Without a discount, the line's own rounded TotalAmount is its net value; return
            // flags are not consulted.
            if (totalSalesAmount <= 0m || DiscountAmount <= 0m) return item.TotalAmount;

            // Example: GrandTotal 950 after a 50 discount, lines totalling 1000, and this line at
            // 400. 950 × 400 / 1000 = 380, which is under the 400 cap.
            var allocated = GoldHelper.RoundMonetaryValue(GrandTotal * item.TotalAmount / totalSalesAmount);
            return Math.Min(item.TotalAmount, allocated);
        }

        /// <summary>
        /// These company and tax copies are written only by SetCompanyDetails.
        /// </summary>
        public string CompanyName { get; private set; }
        public string CompanyAddress { get; private set; }
        public string CompanyPhone { get; private set; }
        public string CompanyTaxNumber { get; private set; }
        /// <summary>
        /// Stored for display; AddItem and AddBulkItem take their own vatRate argument instead of
        /// this value.
        /// </summary>
        public decimal TaxRateSnapshot { get; private set; }
        public string InvoiceNoteSnapshot { get; private set; }

        /// <summary>
        /// Set by MarkAsIncludedInZReport; no method here clears it.
        /// </summary>
        public bool IsIncludedInZReport { get; private set; } = false;
        public DateTime? ZReportDate { get; private set; }

        public void SetCompanyDetails(string companyName, string companyAddress,
            string companyPhone, string companyTaxNumber, decimal taxRate, string invoiceNote = "")
        {
            // Null strings become empty, so these fields never hold null after this call. The tax
            // rate is stored without a range check.
            CompanyName = companyName ?? "";
            CompanyAddress = companyAddress ?? "";
            CompanyPhone = companyPhone ?? "";
            CompanyTaxNumber = companyTaxNumber ?? "";
            TaxRateSnapshot = taxRate;
            InvoiceNoteSnapshot = invoiceNote ?? "";
        }

        /// <summary>
        /// Takes the closure date as given; a second call overwrites the first date.
        /// </summary>
        public void MarkAsIncludedInZReport(DateTime closureDate)
        {
            IsIncludedInZReport = true;
            ZReportDate = closureDate;
        }

        /// <summary>
        /// Starts with no lines, zero totals and Unpaid status. The default customer name string
        /// applies when the caller gives none.
        /// </summary>
        public Invoice(string invoiceNumber, string customerName = "زبون نقدي", string customerPhone = "", Guid? customerId = null)
        {
            InvoiceNumber = invoiceNumber;
            CustomerName = customerName;
            CustomerPhone = customerPhone;
            CustomerId = customerId;
            InvoiceDate = DateTime.UtcNow;
        }

        /// <summary>
        /// تحديد طريقة الدفع والمبلغ المدفوع فوراً عند تثبيت الفاتورة في POS.
        /// يُستدعى مرة واحدة بعد استدعاء AddItem لكل قطعة، قبل SaveChangesAsync.
        /// </summary>
        public void SetPaymentDetails(string paymentMethod, decimal amountPaid, string invoiceCurrency = "IQD")
        {
            // amountPaid is stored as given, neither clamped to the total nor checked for sign, so
            // an overpayment still reads Paid.
            PaymentMethod = paymentMethod;
            AmountPaid = amountPaid;
            InvoiceCurrency = invoiceCurrency;
            // Status is compared against ActiveGrandTotal at this moment, so the lines and any
            // discount need to be in place before this call.
            RefreshPaymentStatus();
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Applies at most the outstanding balance and returns what it applied, so the caller can
        /// see any surplus. Example: outstanding 300 and amount 500 apply 300, return 300, and
        /// raise AmountPaid by 300.
        /// </summary>
        public decimal ApplySettlement(decimal amount)
        {
            if (amount <= 0m) return 0m;

            var appliedAmount = Math.Min(amount, OutstandingAmount);
            // Nothing is applied to a settled or returned invoice, because OutstandingAmount is
            // zero for both.
            if (appliedAmount <= 0m) return 0m;

            AmountPaid += appliedAmount;
            RefreshPaymentStatus();
            UpdatedAt = DateTime.UtcNow;
            return appliedAmount;
        }

        /// <summary>
        /// Lowers AmountPaid with a floor of zero: AmountPaid 100 and amount 150 give 0. The amount
        /// is not checked against earlier settlements.
        /// </summary>
        public void RevertSettlement(decimal amount)
        {
            if (amount <= 0m) return;

            AmountPaid = Math.Max(0m, AmountPaid - amount);
            RefreshPaymentStatus();
            UpdatedAt = DateTime.UtcNow;
        }

        public void RefreshPaymentStatus()
        {
            // إذا كانت الفاتورة مسترجعة بالكامل أو أصبحت جميع قطعها مسترجعة
            if (IsReturned || (SaleItems.Count > 0 && SaleItems.All(x => x.IsReturned)))
            {
                // Reported as Paid whatever AmountPaid holds.
                PaymentStatus = InvoicePaymentStatus.Paid;
                return;
            }

            var activeTotal = ActiveGrandTotal;
            // Example: with an active total of 570, AmountPaid 600 gives Paid, 200 gives
            // PartiallyPaid and 0 gives Unpaid. An invoice with no lines has an active total of
            // zero and so reads Paid.
            PaymentStatus = AmountPaid >= activeTotal ? InvoicePaymentStatus.Paid :
                            AmountPaid > 0m ? InvoicePaymentStatus.PartiallyPaid : InvoicePaymentStatus.Unpaid;
        }

        /// <summary>
        /// Example: lines of 600 and 400, GrandTotal 1000, 1000 paid, the 400 line already returned
        /// and 400 refunded. AmountPaid falls to 600, ActiveGrandTotal is 600, and the status stays
        /// Paid.
        /// </summary>
        public void ApplyPartialReturn(decimal cashRefunded)
        {
            // A refund larger than AmountPaid stops at zero; a zero or negative refund leaves
            // AmountPaid unchanged.
            if (cashRefunded > 0m)
                AmountPaid = Math.Max(0m, AmountPaid - cashRefunded);

            // If all items are now returned, mark the entire invoice as returned too
            // so it no longer appears in the active sales report.
            // We must check AFTER MarkAsReturned() was already called on this item.
            if (SaleItems.Count > 0 && SaleItems.All(x => x.IsReturned))
                MarkAsReturned();

            // Runs last so it sees both the lowered AmountPaid and any whole-invoice return flag.
            RefreshPaymentStatus();
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Prices one GoldItem into a new line, adds the line to every running total and marks the
        /// stock item sold.
        /// </summary>
        public void AddItem(GoldItem item, decimal itemKaratPrice, decimal vatRate, decimal? adjustedLaborCost = null)
        {
            // itemKaratPrice is a price per unit of NetWeight.
            decimal itemValue = item.NetWeight * itemKaratPrice;
            // A non-null adjustedLaborCost replaces the item's labor rate; either rate is charged
            // per unit of NetWeight.
            decimal itemLabor = (adjustedLaborCost ?? item.LaborCost) * item.NetWeight;

            // Stone cost and profit margin are flat per-item amounts added to the weight-based
            // parts.
            decimal subTotal = itemValue + itemLabor + item.StoneCost + item.ProfitMargin;
            // vatRate is multiplied in directly, so it is a fraction. Example: weight 10 at 100
            // gives 1000, labor 5 × 10 gives 50, stones 20 and profit 30, so the subtotal is 1100.
            // At 0.05, VAT is 55 and exactTotal is 1155.
            decimal vat = subTotal * vatRate;
            decimal exactTotal = subTotal + vat;
            // Only the line total is rounded; the unrounded exactTotal stays on the line for
            // RecalculateTotals and CalculateRoundingDifference.
            decimal total = GoldHelper.RoundMonetaryValue(exactTotal, 2);

            var invoiceItem = new InvoiceItem(item.Id, item.Barcode, item.NetWeight, item.Karat, item.Purity,
                                              itemValue, itemLabor, item.StoneCost, item.ProfitMargin,
                                              vatRate, vat, total, exactTotal);

            SaleItems.Add(invoiceItem);

            TotalGoldValue += itemValue;
            TotalLabor += itemLabor;
            TotalStones += item.StoneCost;
            TotalVAT += vat;
            // The new line enters GrandTotal at full price even if ApplyDiscount ran earlier.
            GrandTotal += total;

            // Changes the stock item's own state; AddBulkItem does not do this.
            item.MarkAsSold();
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns false for null or for a line not in the list. On success only the list and
        /// UpdatedAt change, and every stored total stays as it was.
        /// </summary>
        public bool RemoveItem(InvoiceItem saleItem)
        {
            if (saleItem == null || !SaleItems.Remove(saleItem))
                return false;

            UpdatedAt = DateTime.UtcNow;
            return true;
        }

        /// <summary>
        /// Recomputes the totals from all lines, returned ones included. GrandTotal sums each
        /// line's rounded TotalAmount, so per-line rounding carries into it.
        /// </summary>
        public void RebuildTotalsFromItems()
        {
            TotalGoldValue = SaleItems.Sum(x => x.GoldValue);
            TotalLabor = SaleItems.Sum(x => x.LaborCost);
            TotalStones = SaleItems.Sum(x => x.StoneCost);
            TotalVAT = SaleItems.Sum(x => x.VATAmount);
            GrandTotal = GoldHelper.RoundMonetaryValue(SaleItems.Sum(x => x.TotalAmount));
            // Drops any earlier discount; ApplyDiscount has to run again to restore it.
            DiscountAmount = 0m;
            RefreshPaymentStatus();
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// إعادة حساب المجاميع من ExactTotal لكل بند.
        /// </summary>
        public void RecalculateTotals()
        {
            TotalGoldValue = SaleItems.Sum(x => x.GoldValue);
            TotalLabor     = SaleItems.Sum(x => x.LaborCost);
            TotalStones    = SaleItems.Sum(x => x.StoneCost);
            TotalVAT       = SaleItems.Sum(x => x.VATAmount);
            // Differs from RebuildTotalsFromItems only here: it sums the unrounded ExactTotal
            // values and rounds once, so per-line rounding does not accumulate.
            GrandTotal     = GoldHelper.RoundMonetaryValue(SaleItems.Sum(x => x.ExactTotal));
            DiscountAmount = 0m;
            RefreshPaymentStatus();
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// يحسب ويخزن فرق التقريب المالي بين المجموع المحاسبي الفعلي والمجموع المقاس للصندوق.
        /// لا يؤثر على GrandTotal ويُعرض كسطر مستقل في الفاتورة.
        /// </summary>
        public decimal CalculateRoundingDifference()
        {
            // Built from the stored running totals plus the profit margins read from the lines.
            var measuredTotal = TotalGoldValue + TotalLabor + TotalStones + TotalProfitMargin + TotalVAT - DiscountAmount;
            // Discount and TotalVAT sit on both sides and cancel. The result is therefore the
            // lines' ExactTotal − VATAmount sum less the stored gold, labor, stone and profit
            // totals. It is zero for AddItem lines that keep their exact totals. It is non-zero
            // where ExactTotal has fallen back to the rounded TotalAmount, or where a bulk line's
            // pre-tax total differs from its parts.
            var accountingTotal = SaleItems.Sum(x => x.ExactTotal - x.VATAmount) + TotalVAT - DiscountAmount;
            RoundingDifference = GoldHelper.RoundMonetaryValue(accountingTotal - measuredTotal);
            return RoundingDifference;
        }

        /// <summary>
        /// إضافة سطر بيع بالجملة مباشرة إلى الفاتورة بالمقادير المحسوبة مسبقاً.
        /// يستخدم لمنتجات تكلفة الأحجار.
        /// لا يُعدّل حالة أي GoldItem فردي.
        /// </summary>
        public void AddBulkItem(
            GoldItem item,
            int piecesSold,
            decimal weightSold,
            decimal goldValue,
            decimal laborValue,
            decimal stoneValue,
            decimal itemTotalBeforeTax,
            decimal vatRate)
        {
            // The caller supplies the pre-tax total and its parts; only VAT and rounding are
            // worked out here.
            var vat = itemTotalBeforeTax * vatRate;
            var exactTotal = itemTotalBeforeTax + vat;
            var total = GoldHelper.RoundMonetaryValue(exactTotal, 2);

            // ProfitMargin is copied from the GoldItem onto the line, but the line total comes
            // from itemTotalBeforeTax alone.
            var invoiceItem = new InvoiceItem(
                item.Id,
                item.Barcode,
                weightSold,
                item.Karat,
                item.Purity,
                goldValue,
                laborValue,
                stoneValue,
                item.ProfitMargin,
                vatRate,
                vat,
                total,
                exactTotal);

            SaleItems.Add(invoiceItem);

            TotalGoldValue  += goldValue;
            TotalLabor      += laborValue;
            TotalStones     += stoneValue;
            TotalVAT        += vat;
            GrandTotal      += total;
            // No profit total is kept, and the GoldItem's state is left unchanged.
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// تطبيق الخصم على الفاتورة بأسلوب التخفيض عند الدفع (Net-off Discount).
        /// يطرح الخصم بالكامل من الإجمالي، ويخفض ضريبة القيمة المضافة بنفس نسبة الخصم.
        /// </summary>
        public void ApplyDiscount(decimal discountAmount)
        {
            // Negative discounts are rejected. Zero is allowed and restores the undiscounted VAT
            // and total.
            if (discountAmount < 0) throw new ArgumentException("Discount amount cannot be negative.", nameof(discountAmount));

            // The pre-tax base comes from every line, returned ones included. Because it is
            // rebuilt from the lines, a second call replaces an earlier discount rather than
            // adding to it.
            var subtotalBeforeVAT = GoldHelper.RoundMonetaryValue(
                SaleItems.Sum(x => x.TotalAmount - x.VATAmount));

            var vatBeforeDiscount = GoldHelper.RoundMonetaryValue(
                SaleItems.Sum(x => x.VATAmount));

            // Caps the discount at the pre-tax subtotal so GrandTotal cannot go negative. A full
            // discount gives a factor of zero, zero VAT and a zero total.
            if (discountAmount > subtotalBeforeVAT)
                discountAmount = subtotalBeforeVAT;

            DiscountAmount = discountAmount;

            if (subtotalBeforeVAT > 0 && vatBeforeDiscount > 0)
            {
                // Example: subtotal 1000, VAT 50 and discount 100 give a factor of 0.9, TotalVAT
                // 45 and GrandTotal 1000 − 100 + 45 = 945.
                var discountFactor = (subtotalBeforeVAT - discountAmount) / subtotalBeforeVAT;
                TotalVAT = GoldHelper.RoundMonetaryValue(vatBeforeDiscount * discountFactor);
                GrandTotal = GoldHelper.RoundMonetaryValue(subtotalBeforeVAT - discountAmount + TotalVAT);
            }
            else
            {
                // With no VAT or no subtotal, TotalVAT is left as it was and only the discount is
                // taken off.
                GrandTotal = GoldHelper.RoundMonetaryValue(subtotalBeforeVAT - discountAmount);
            }

            RefreshPaymentStatus();
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets the invoice flags only. The lines keep their own flags, and PaymentStatus changes
        /// only when RefreshPaymentStatus next runs.
        /// </summary>
        public void MarkAsReturned()
        {
            IsReturned = true;
            ReturnDate = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }


    /// <summary>
    /// Holds copies of a sold item's weight, karat and priced parts; Invoice reads these, not the
    /// GoldItem, for every total.
    /// </summary>
    public class InvoiceItem : BaseEntity
    {
        // This constructor is required by EF Core to instantiate the entity when querying the database
        private InvoiceItem() { }

        public Guid GoldItemId { get; private set; }
        public string Barcode { get; private set; } 
        public decimal Weight { get; private set; }
        public int Karat { get; private set; }
        public decimal Purity { get; private set; }

        public decimal GoldValue { get; private set; }
        public decimal LaborCost { get; private set; }
        public decimal StoneCost { get; private set; }
        public decimal ProfitMargin { get; private set; }

        public decimal VatRate { get; private set; }
        /// <summary>
        /// VAT as computed, unrounded; only TotalAmount is rounded.
        /// </summary>
        public decimal VATAmount { get; private set; }
        public decimal TotalAmount { get; private set; }

        /// <summary>
        /// Set by MarkAsReturned. Invoice reads it in ActiveGrandTotal, ApplyPartialReturn and
        /// RefreshPaymentStatus.
        /// </summary>
        public bool IsReturned { get; private set; } = false;
        public DateTime? ReturnDate { get; private set; }

        /// <summary>
        /// المجموع الدقيق قبل التقريب — للتوزيع المتناسب عند الاسترجاع الجزئي.
        /// إذا لم يحدد عند الإنشاء، يساوي TotalAmount.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal ExactTotal { get => _exactTotal == 0m ? TotalAmount : _exactTotal; set => _exactTotal = value; }
        /// <summary>
        /// Zero means no exact total was recorded. A line created through the private constructor
        /// keeps zero here until ExactTotal is set, and meanwhile reports TotalAmount.
        /// </summary>
        private decimal _exactTotal;

        /// <summary>
        /// A zero exactTotal, the default, records total as the exact figure.
        /// </summary>
        public InvoiceItem(Guid goldItemId, string barcode, decimal weight, int karat, decimal purity,
                           decimal goldValue, decimal labor, decimal stones, decimal profit,
                           decimal vatRate, decimal vat, decimal total, decimal exactTotal = 0m)
        {
            GoldItemId = goldItemId;
            Barcode = barcode;
            Weight = weight;
            Karat = karat;
            Purity = purity;
            GoldValue = goldValue;
            LaborCost = labor;
            StoneCost = stones;
            ProfitMargin = profit;
            VatRate = vatRate;
            VATAmount = vat;
            TotalAmount = total;
            ExactTotal = exactTotal == 0m ? total : exactTotal;
        }

        /// <summary>
        /// Replaces weight, gold, labor, VAT and the totals after a size change; stone cost, profit
        /// margin and VAT rate stay. The owning Invoice's stored totals stay unchanged until a
        /// rebuild method rereads the lines.
        /// </summary>
        public void ApplyResize(decimal weight, decimal goldValue, decimal labor, decimal vat, decimal total, decimal exactTotal)
        {
            Weight = weight;
            GoldValue = goldValue;
            LaborCost = labor;
            VATAmount = vat;
            TotalAmount = total;
            ExactTotal = exactTotal == 0m ? total : exactTotal;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets the return flag and time only; ApplyPartialReturn adjusts the Invoice's payment and
        /// status separately.
        /// </summary>
        public void MarkAsReturned()
        {
            this.IsReturned = true;
            this.ReturnDate = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Records a refund against an earlier invoice. TotalRefundAmount is fixed by the constructor
    /// and is not recomputed as items are added.
    /// </summary>
    public class ReturnReceipt : BaseEntity
    {
        /// <summary>طريقة دفع الاسترجاع.</summary>
        public string PaymentMethod { get; private set; } = "نقدي";

        public List<ReturnReceiptItem> Items { get; private set; } = new();

        private ReturnReceipt() { }

        public Guid OriginalInvoiceId { get; private set; }
        public string ReceiptNumber { get; private set; }
        public DateTime ReturnDate { get; private set; }
        public decimal TotalRefundAmount { get; private set; }
        /// <summary>المبلغ المسترد فوراً — الباقي يُسوّى لاحقاً.</summary>
        public decimal AmountPaid { get; private set; }
        public bool IsIncludedInZReport { get; private set; } = false;
        public DateTime? ZReportDate { get; private set; }

        public void MarkAsIncludedInZReport(DateTime closureDate)
        {
            IsIncludedInZReport = true;
            ZReportDate = closureDate;
        }

        public ReturnReceipt(Guid originalInvoiceId, string receiptNumber, decimal totalRefund, 
            string paymentMethod = "نقدي", decimal amountPaid = 0m)
        {
            OriginalInvoiceId = originalInvoiceId;
            ReceiptNumber = receiptNumber;
            TotalRefundAmount = totalRefund;
            PaymentMethod = paymentMethod;
            // Keeps the immediate refund between zero and the total. A total of 500 with 700 paid
            // gives 500, a negative payment gives 0, and a negative total forces 0.
            AmountPaid = Math.Clamp(amountPaid, 0m, Math.Max(0m, totalRefund));
            ReturnDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Adds a line only; the karat and purity defaults apply when the caller omits them.
        /// </summary>
        public void AddItem(Guid goldItemId, decimal weight, decimal refundForThisItem, int karat = 21, decimal purity = 875m)
        {
            Items.Add(new ReturnReceiptItem(goldItemId, weight, refundForThisItem, karat, purity));
        }
    }

    public class ReturnReceiptItem : BaseEntity
    {
        private ReturnReceiptItem() { }

        public Guid GoldItemId { get; private set; }
        public decimal Weight { get; private set; }
        public decimal RefundAmount { get; private set; }
        public int Karat { get; private set; }
        public decimal Purity { get; private set; }

        public ReturnReceiptItem(Guid goldItemId, decimal weight, decimal refundAmount, int karat = 21, decimal purity = 875m)
        {
            GoldItemId = goldItemId;
            Weight = weight;
            RefundAmount = refundAmount;
            Karat = karat;
            Purity = purity;
        }
    }

    // سند شراء قطع ذهب مستعملة داخل عملية صرف Trade-In
    // يعكس قطع الذهب الواردة إلى المحل قيمةً وطريقة دفع
    public class TradeInReceipt : BaseEntity
    {
        /// <summary>طريقة الدفع للعميل عند استلام القطع.</summary>
        public string PaymentMethod { get; private set; } = "نقدي";

        public List<TradeInItem> Items { get; private set; } = new();

        private TradeInReceipt() { }

        public string ReceiptNumber { get; private set; }
        public DateTime TransactionDate { get; private set; }
        public string CustomerName { get; private set; }
        public Guid? CustomerId { get; private set; }
        public decimal TotalScrapValue { get; private set; }       // مجموع قيم الذهب المادية
        public decimal TotalPurchaseValue { get; private set; }    // مجموع المنتجات الجاهزة المباعة
        public decimal TotalLaborValue { get; private set; }       // مبلغ صياغة موجب يُحسب لصالح العميل
        public decimal NetSettlement { get; private set; }         // الصافي النهائي
        /// <summary>المبلغ الفوري المدفوع — 0 = أجّل لاحقاً</summary>
        public decimal AmountPaid { get; private set; }
        public string? CreatedBy { get; private set; }
        public bool IsIncludedInZReport { get; private set; } = false;
        public DateTime? ZReportDate { get; private set; }

        public void MarkAsIncludedInZReport(DateTime closureDate)
        {
            IsIncludedInZReport = true;
            ZReportDate = closureDate;
        }

        /// <summary>
        /// Every amount, the net settlement included, is stored as passed and nothing is derived.
        /// Unlike in ReturnReceipt, AmountPaid is not clamped.
        /// </summary>
        public TradeInReceipt(string receiptNumber, string customerName, 
            decimal scrapVal, decimal purchaseVal, decimal laborVal, decimal net,
            string paymentMethod = "نقدي", decimal amountPaid = 0m,
            Guid? customerId = null, string? createdBy = null)
        {
            ReceiptNumber = receiptNumber;
            CustomerName = customerName;
            CustomerId = customerId;
            TotalScrapValue = scrapVal;
            TotalPurchaseValue = purchaseVal;
            TotalLaborValue = laborVal;
            NetSettlement = net;
            PaymentMethod = paymentMethod;
            AmountPaid = amountPaid;
            CreatedBy = createdBy;
            // UTC timestamp taken when the receipt is built.
            TransactionDate = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Each row is one piece on either side of a trade-in, with IsIncoming telling the two
    /// directions apart.
    /// </summary>
    public class TradeInItem : BaseEntity
    {
        private TradeInItem() { }

        public Guid? GoldItemId { get; private set; }   // null for new non-registered scrap
        public string ItemDescription { get; private set; }
        public decimal Weight { get; private set; }
        public int Karat { get; private set; }
        public decimal Purity { get; private set; }
        public decimal Value { get; private set; }
        public bool IsIncoming { get; private set; }    // in = true, out = false
        public int? PiecesCount { get; private set; }   // عدد القطع للعميل — null للمحل

        public TradeInItem(Guid? goldItemId, string description, decimal weight, int karat, decimal purity, decimal value, bool isIncoming, int? piecesCount = null)
        {
            GoldItemId = goldItemId;
            ItemDescription = description;
            Weight = weight;
            Karat = karat;
            Purity = purity;
            Value = value;
            IsIncoming = isIncoming;
            PiecesCount = piecesCount;
        }
    }
}
