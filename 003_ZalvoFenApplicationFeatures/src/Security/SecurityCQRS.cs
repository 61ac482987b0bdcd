/*
 * Answers read-only user-account queries through MediatR: listing all users, summarising active
 * user and admin counts, and checking whether a username is taken. Each handler reads SystemUser
 * rows through the unit of work's repository query. The listing and summary handlers call
 * RequireRole for Admin before querying. The existence check makes no role check.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoFen.Application.Features.Security
{
    // ================= Queries =================
    public record CheckUserExistsQuery(string Username) : IRequest<bool>;
    
    public record UserDto(
        Guid Id,
        string Username,
        UserRole Role,
        bool IsActive,
        DateTime? LastLogin
    );

    public record SecuritySummaryDto(
        int TotalActiveUsers,
        int TotalAdmins
    );

    // ================= Queries Handlers =================
    public class SecurityQueryHandler : 
        IRequestHandler<GetSystemUsersQuery, List<UserDto>>,
        IRequestHandler<GetSecuritySummaryQuery, SecuritySummaryDto>,
        IRequestHandler<CheckUserExistsQuery, bool>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IAuthorizationService _auth;

        public SecurityQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _auth = auth;
        }

        public async Task<List<UserDto>> Handle(GetSystemUsersQuery request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(UserRole.Admin);

            // The projection runs before ToListAsync and maps LastLoginDate to LastLogin; there is
            // no filter, so inactive users are listed as well.
            return await _unitOfWork.Repository<SystemUser>()
                .Query()
                .Select(x => new UserDto(
                    x.Id,
                    x.Username,
                    x.Role,
                    x.IsActive,
                    x.LastLoginDate
                )).ToListAsync(cancellationToken);
        }

        public async Task<SecuritySummaryDto> Handle(GetSecuritySummaryQuery request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(UserRole.Admin);

            // Two separate count queries. Admins are counted only when active, so the second
            // number never exceeds the first: five active users, two of them admins, give (5, 2),
            // and an inactive admin is counted in neither.
            var totalUsers = await _unitOfWork.Repository<SystemUser>()
                .Query()
                .CountAsync(x => x.IsActive, cancellationToken);

            var totalAdmins = await _unitOfWork.Repository<SystemUser>()
                .Query()
                .CountAsync(x => x.IsActive && x.Role == UserRole.Admin, cancellationToken);

            return new SecuritySummaryDto(totalUsers, totalAdmins);
        }

        public async Task<bool> Handle(CheckUserExistsQuery request, CancellationToken cancellationToken)
        {
            // A null, empty or whitespace-only name returns false without querying the store.
            if (string.IsNullOrWhiteSpace(request.Username)) return false;
            
            // Both sides are lowercased, so the match ignores letter case: "Admin" matches a
            // stored "admin".
            return await _unitOfWork.Repository<SystemUser>()
                .Query()
                .AnyAsync(x => x.Username.ToLower() == request.Username.ToLower(), cancellationToken);
        }
    }
}
