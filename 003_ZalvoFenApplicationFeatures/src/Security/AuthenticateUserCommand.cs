/*
 * Checks a username and password against stored users and reports the outcome as a session result
 * instead of throwing. The handler finds the first user whose username matches exactly. It rejects
 * a missing user, an inactive account or a wrong password with one shared failure result. On
 * success it records the login time and saves before returning the user's id, name and role.
 */
using FluentValidation;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Security;

public record AuthenticateUserCommand(string Username, string RawPassword) : IRequest<UserSessionDto>;

public record UserSessionDto(
    Guid UserId,
    string Username,
    ZalvoFen.Domain.Enums.UserRole Role,
    bool IsSuccess,
    string? ErrorMessage = null
);

public class AuthenticateUserHandler : IRequestHandler<AuthenticateUserCommand, UserSessionDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPasswordHasher _passwordHasher;

    public AuthenticateUserHandler(IUnitOfWork unitOfWork, IPasswordHasher passwordHasher)
    {
        _unitOfWork = unitOfWork;
        _passwordHasher = passwordHasher;
    }

    public async Task<UserSessionDto> Handle(AuthenticateUserCommand request, CancellationToken cancellationToken)
    {
        var user = await _unitOfWork.Repository<SystemUser>()
            .Query()
            .FirstOrDefaultAsync(x => x.Username == request.Username, cancellationToken);

        // A missing user, an inactive account and a bad password all give the same result, so the
        // caller cannot tell which check failed; the hasher runs only when a user exists and is
        // active.
        if (user == null || !user.IsActive || !_passwordHasher.VerifyPassword(request.RawPassword, user.PasswordHash))
        {
            // The failure result fills UserId with Guid.Empty and Role with Cashier as
            // placeholders, so callers must check IsSuccess before trusting those fields.
            return new UserSessionDto(
                UserId: Guid.Empty,
                Username: "",
                Role: ZalvoFen.Domain.Enums.UserRole.Cashier,
                IsSuccess: false,
                ErrorMessage: "اسم المستخدم أو كلمة المرور غير صحيحة. يرجى المحاولة مرة أخرى."
            );
        }

        // Sync last login
        user.UpdateLastLogin();
        // This save persists the change from UpdateLastLogin before the success result is
        // returned.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return new UserSessionDto(
            UserId: user.Id,
            Username: user.Username,
            Role: user.Role,
            IsSuccess: true
        );
    }
}
