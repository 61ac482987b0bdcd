/*
 * Resolves the signed-in operator as an active, non-deleted SystemUser. It throws
 * UnauthorizedAccessException when the session or the stored account fails any check.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

internal static class InventoryAuditOperator
{
    public static async Task<SystemUser> RequireAsync(
        IUnitOfWork unitOfWork,
        IUserSession session,
        CancellationToken cancellationToken)
    {
        // An empty Guid is rejected the same way as a missing id, so no lookup runs for it.
        if (session is null
            || !session.IsAuthenticated
            || !session.UserId.HasValue
            || session.UserId.Value == Guid.Empty)
        {
            throw new UnauthorizedAccessException(
                "سجّل الدخول إلى Royal ERP لمتابعة العملية.");
        }

        var userId = session.UserId.Value;
        // SingleOrDefaultAsync throws if more than one row matches, and it returns null for an
        // inactive or deleted account.
        var user = await unitOfWork.Repository<SystemUser>()
            .Query()
            .AsNoTracking()
            .SingleOrDefaultAsync(
                x => x.Id == userId
                    && x.IsActive
                    && !x.IsDeleted,
                cancellationToken);

        // The stored username must equal the session's username, ignoring case with an ordinal
        // comparison, so an id that points to a different account is rejected.
        if (user is null
            || !string.Equals(
                user.Username,
                session.Username,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException(
                "تعذر التحقق من حساب البرنامج النشط. أعد تسجيل الدخول.");
        }

        return user;
    }
}
