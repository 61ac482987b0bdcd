/*
 * Carries out admin-only changes to user accounts: registering, changing roles, toggling active
 * status and resetting passwords. Each handler calls RequireRole for Admin, then loads or checks
 * SystemUser rows through the unit of work, changes the entity and commits with SaveChangesAsync.
 * The role and status handlers compare the target with the session's user id to stop admins acting
 * on their own account. They also count active admins so that the last one is never demoted or
 * frozen. An unknown user id gives false, and a broken rule throws InvalidOperationException.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoFen.Application.Features.Security
{
    public class SecurityCommandHandler : 
        IRequestHandler<RegisterUserCommand, bool>,
        IRequestHandler<UpdateUserRoleCommand, bool>,
        IRequestHandler<ToggleUserStatusCommand, bool>,
        IRequestHandler<ResetUserPasswordCommand, bool>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IPasswordHasher _passwordHasher;
        private readonly IAuthorizationService _auth;
        private readonly IUserSession _session;

        public SecurityCommandHandler(IUnitOfWork unitOfWork, IPasswordHasher passwordHasher, IAuthorizationService auth, IUserSession session)
        {
            _unitOfWork = unitOfWork;
            _passwordHasher = passwordHasher;
            _auth = auth;
            _session = session;
        }

        public async Task<bool> Handle(RegisterUserCommand request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(UserRole.Admin);

            // Passwords must be at least 6 characters: a 5-character password throws, and a
            // 6-character one passes.
            if (string.IsNullOrWhiteSpace(request.Username) || request.Password.Length < 6)
                throw new InvalidOperationException("اسم المستخدم مطلوب وكلمة المرور يجب أن تكون 6 أحرف على الأقل.");

            // The duplicate check uses exact string equality on the stored username.
            var existing = await _unitOfWork.Repository<SystemUser>().Query().AnyAsync(x => x.Username == request.Username, cancellationToken);
            if (existing) throw new InvalidOperationException("اسم المستخدم مسجل مسبقاً.");

            // Only the hash reaches the entity, so the plain password is never stored.
            var hashedPassword = _passwordHasher.HashPassword(request.Password);
            
            var user = new SystemUser(request.Username, hashedPassword, request.Role);
            // AddAsync only stages the new user; nothing is written until SaveChangesAsync
            // commits.
            await _unitOfWork.Repository<SystemUser>().AddAsync(user);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return true;
        }

        public async Task<bool> Handle(UpdateUserRoleCommand request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(UserRole.Admin);

            var user = await _unitOfWork.Repository<SystemUser>().GetByIdAsync(request.UserId);
            // An unknown id returns false rather than throwing.
            if (user == null) return false;

            // This guard applies only when the session carries a user id. An admin may still
            // reassign themselves to Admin.
            if (_session.UserId.HasValue && user.Id == _session.UserId.Value && request.NewRole != UserRole.Admin)
                throw new InvalidOperationException("لا يمكنك تخفيض رتبتك الخاصة. اطلب من مدير آخر القيام بذلك.");

            // If there are two active admins, demoting one is allowed and leaves one. If the count
            // is 1, the demotion is refused.
            if (user.Role == UserRole.Admin && request.NewRole != UserRole.Admin)
            {
                var adminCount = await _unitOfWork.Repository<SystemUser>().Query().CountAsync(x => x.Role == UserRole.Admin && x.IsActive, cancellationToken);
                if (adminCount <= 1) throw new InvalidOperationException("لا يمكن تخفيض رتبة آخر مدير (Admin) في النظام.");
            }

            user.UpdateRole(request.NewRole);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return true;
        }

        public async Task<bool> Handle(ToggleUserStatusCommand request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(UserRole.Admin);

            var user = await _unitOfWork.Repository<SystemUser>().GetByIdAsync(request.UserId);
            if (user == null) return false;

            // Self-toggling is blocked in both directions, so an admin can neither freeze nor
            // reactivate their own account.
            if (_session.UserId.HasValue && user.Id == _session.UserId.Value)
                throw new InvalidOperationException("لا يمكنك تجميد حسابك الخاص.");

            // The count runs only when an active admin would be frozen. Reactivating an inactive
            // admin skips it.
            if (user.Role == UserRole.Admin && user.IsActive)
            {
                var adminCount = await _unitOfWork.Repository<SystemUser>().Query().CountAsync(x => x.Role == UserRole.Admin && x.IsActive, cancellationToken);
                if (adminCount <= 1) throw new InvalidOperationException("لا يمكن تجميد آخر حساب مدير (Admin) في النظام.");
            }

            user.ToggleStatus();
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return true;
        }

        public async Task<bool> Handle(ResetUserPasswordCommand request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(UserRole.Admin);

            var user = await _unitOfWork.Repository<SystemUser>().GetByIdAsync(request.UserId);
            if (user == null) return false;

            // The user lookup runs before this length check, so an unknown id returns false even
            // when the new password is too short.
            if (request.NewPassword.Length < 6)
                throw new InvalidOperationException("كلمة المرور الجديدة يجب أن تكون 6 أحرف على الأقل.");

            var hashedPassword = _passwordHasher.HashPassword(request.NewPassword);
            // The entity receives only the new hash, and the change is persisted by the following
            // SaveChangesAsync.
            user.ResetPassword(hashedPassword);
            
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return true;
        }
    }
}
