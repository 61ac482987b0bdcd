/*
 * Hashes passwords with BCrypt at work factor 12 and checks a password against a stored BCrypt
 * hash, which carries its own salt and cost.
 */
using BCrypt.Net;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Infrastructure.Services;

public class SecurityService : IPasswordHasher
{
    public string HashPassword(string password) => BCrypt.Net.BCrypt.HashPassword(password, 12);

    public bool VerifyPassword(string password, string hash) => BCrypt.Net.BCrypt.Verify(password, hash);
}
