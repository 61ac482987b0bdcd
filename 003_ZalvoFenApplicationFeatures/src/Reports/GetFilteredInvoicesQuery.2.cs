/*
 * A MediatR request pairing a search term with a start and end date, answered by a list of invoice
 * summaries.
 */
using MediatR;
using ZalvoFen.Domain.Interfaces;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Linq.Expressions;

namespace ZalvoFen.Application.Features.Reports;

public record GetFilteredInvoicesQuery(string SearchTerm,DateTime StartDate, DateTime EndDate) : IRequest<List<InvoiceSummaryDto>>;
