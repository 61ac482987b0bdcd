/*
 * Three contracts: string encryption whose Decrypt may return null, password hashing with
 * verification, and a username and password login that returns a nullable string.
 */
namespace ZalvoFen.Application.Common.Interfaces;

public interface IEncryptionService
{
    string Encrypt(string plainText);
    string? Decrypt(string cipherText);
}

public interface IPasswordHasher
{
    string HashPassword(string password);
    bool VerifyPassword(string password, string hash);
}

public interface IAuthService
{
    Task<string?> LoginAsync(string username, string password);
}
