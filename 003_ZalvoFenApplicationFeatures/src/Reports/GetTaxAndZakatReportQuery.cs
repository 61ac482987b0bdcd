/*
 * Date range request for the tax and Zakat report; both bounds are inclusive.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Reports;

public record GetTaxAndZakatReportQuery(DateTime StartDate, DateTime EndDate) : IRequest<TaxZakatReportDto>;
