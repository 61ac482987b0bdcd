/*
 * Returns the most recent audit log rows to admins, newest first, as AuditLogDto records. The
 * query is built over the repository's IQueryable, so ordering, the row limit and the projection
 * are translated by Entity Framework and run in the database; AsNoTracking keeps the loaded rows
 * out of the change tracker.
 */
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.SystemAdmin;

public record GetAuditLogsQuery : IRequest<List<AuditLogDto>>;

public class GetAuditLogsQueryHandler : IRequestHandler<GetAuditLogsQuery, List<AuditLogDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetAuditLogsQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    /// <summary>
    /// The ! on OldValues and NewValues only silences the nullable warning; a null column still
    /// reaches the DTO as null.
    /// </summary>
    public async Task<List<AuditLogDto>> Handle(GetAuditLogsQuery request, CancellationToken cancellationToken)
    {
        // حماية الواجهة الخلفية من الطلب المباشر
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);

        // جلب آخر 1000 سجل لتجنب استهلاك الذاكرة والقفل في الجداول الكبيرة
        return await _unitOfWork.Repository<Domain.Entities.AuditLog>().Query()
            .AsNoTracking()
            .OrderByDescending(a => a.CreatedAt)
            .Take(1000) 
            .Select(a => new AuditLogDto(
                a.Id,
                a.UserId,
                a.TableName,
                a.ActionType,
                a.OldValues!,
                a.NewValues!,
                a.CreatedAt))
            .ToListAsync(cancellationToken);
    }
}
