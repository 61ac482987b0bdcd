/*
 * Declares two MediatR queries, one for the list of users and one for a security summary.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Security;

public record GetSystemUsersQuery() : IRequest<List<UserDto>>;

public record GetSecuritySummaryQuery() : IRequest<SecuritySummaryDto>;
