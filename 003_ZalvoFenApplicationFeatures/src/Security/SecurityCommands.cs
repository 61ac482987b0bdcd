/*
 * Declares the MediatR request messages for managing users: registering a user, changing a role,
 * toggling active status and resetting a password, each answered with a bool.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Exceptions;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Security;

public record RegisterUserCommand(
    string Username,
    string Password,
    UserRole Role
) : IRequest<bool>;

public record UpdateUserRoleCommand(Guid UserId, UserRole NewRole) : IRequest<bool>;

/// <summary>
/// Only the user id is carried; the request gives no target status.
/// </summary>
public record ToggleUserStatusCommand(Guid UserId) : IRequest<bool>;

public record ResetUserPasswordCommand(Guid UserId, string NewPassword) : IRequest<bool>;
