/*
 * Carries the inputs for issuing a job order to a workshop as a MediatR request whose handler
 * answers with a Guid.
 */
using System;
using MediatR;

namespace ZalvoFen.Application.Features.Manufacturing;

/// <summary>
/// The trailing parameters are optional, and any left out default to null, zero or an empty
/// receiver name.
/// </summary>
public record IssueJobOrderCommand(
    Guid WorkshopId,
    decimal SentRawWeight,
    int SentKarat,
    decimal SentPurity,
    decimal EstimatedWorkshopFees,
    string PaymentMethod,
    Guid? SourcePurchaseItemId = null,
    decimal NetGoldWeight = 0,
    decimal StoneWeight = 0,
    decimal StonePrice = 0,
    string ReceiverName = "") : IRequest<Guid>;
