/*
 * Decides whether first-time setup is still needed and, if so, performs it. Both handlers load
 * every Employee through the unit of work and treat an empty set as "setup required". The setup
 * command refuses to run once any employee exists. It then hashes the password once and adds an
 * Admin Employee plus a matching Admin SystemUser with the same username and hash, saving both
 * through a single SaveChangesAsync call.
 */
using MediatR;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Auth;

// --- QUERY: Check if Admin/Employees exist ---
public record IsSetupRequiredQuery : IRequest<bool>;

// --- COMMAND: Create Initial Admin ---
public record InitialSetupCommand(string FullName, string Username, string Password) : IRequest<bool>;

// --- HANDLERS ---
public class AuthHandlers : 
    IRequestHandler<IsSetupRequiredQuery, bool>,
    IRequestHandler<InitialSetupCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPasswordHasher _passwordHasher;

    public AuthHandlers(IUnitOfWork unitOfWork, IPasswordHasher passwordHasher)
    {
        _unitOfWork = unitOfWork;
        _passwordHasher = passwordHasher;
    }

    public async Task<bool> Handle(IsSetupRequiredQuery request, CancellationToken cancellationToken)
    {
        // Fetches all employees only to test for emptiness, so the result is true solely when none
        // exist.
        var employees = await _unitOfWork.Repository<Employee>().GetAllAsync();
        return !employees.Any();
    }

    public async Task<bool> Handle(InitialSetupCommand request, CancellationToken cancellationToken)
    {
        var employees = await _unitOfWork.Repository<Employee>().GetAllAsync();
        // The check is repeated here so a direct call to the command cannot create a second admin.
        if (employees.Any())
        {
            throw new UnauthorizedAccessException("Setup has already been completed. Cannot create a new Admin account.");
        }

        // A single hash is shared by both records, keeping the Employee and SystemUser credentials
        // identical.
        var hashed = _passwordHasher.HashPassword(request.Password);

        var admin = new Employee(
            request.FullName,
            request.Username,
            "Admin",
            hashed
        );
        
        await _unitOfWork.Repository<Employee>().AddAsync(admin);

        // Also map to SystemUser for login
        var sysUser = new SystemUser(
            request.Username,
            hashed,
            ZalvoFen.Domain.Enums.UserRole.Admin
        );

        await _unitOfWork.Repository<SystemUser>().AddAsync(sysUser);

        // A reported count of 0 yields false; any positive count yields true.
        var result = await _unitOfWork.SaveChangesAsync(cancellationToken);
        return result > 0;
    }
}
