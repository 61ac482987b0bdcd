/*
 * Carries the input for a MediatR request that updates a trade-in recorded against an earlier
 * receipt, exchanging incoming scrap items for outgoing new items; the handler's reply is a
 * string.
 */
using MediatR;
using System;
using System.Collections.Generic;

namespace ZalvoFen.Application.Features.Sales
{
    public class UpdateTradeInCommand : IRequest<string>
    {
        public Guid OldReceiptId { get; set; }
        public decimal NetSettlementAmount { get; set; }
        public decimal AmountPaid { get; set; }
        /// <summary>
        /// Defaults to a fixed non-empty value when the sender sets none.
        /// </summary>
        public string PaymentMethod { get; set; } = "نقدي";

        /// <summary>
        /// Nullable, so a request can identify the customer only by name and phone.
        /// </summary>
        public Guid? CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;
        /// <summary>
        /// Both item lists start empty rather than null when the sender omits them.
        /// </summary>
        public List<IncomingScrapItem> ScrapItems { get; set; } = new();
        public List<OutgoingNewItem> NewItems { get; set; } = new();
        public string? CashierUsername { get; set; }
    }
}
