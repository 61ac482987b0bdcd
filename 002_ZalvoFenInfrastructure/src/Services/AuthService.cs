/*
 * Checks user credentials against stored password hashes and issues JWTs signed with HMAC-SHA256.
 * The static constructor fixes one signing key for the whole process. It uses a configured secret
 * from appsettings.json if there is one. Otherwise it uses a 32-byte key kept DPAPI-encrypted for
 * the current Windows user in a file, which is created when missing or unreadable. LoginAsync
 * loads the user through the unit of work and checks the password with IPasswordHasher. It then
 * saves the last-login update and builds a seven-day token with id, username and role claims.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using Microsoft.Extensions.Configuration;

namespace ZalvoFen.Infrastructure.Services;

public class AuthService : IAuthService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPasswordHasher _passwordHasher;

    // Resolved once at class-static construction. A configured secret of exactly
    // 32 bytes is used directly as the HMAC key; any other length is hashed with
    // SHA-256 to obtain a 256-bit key.
    //
    // Key resolution priority:
    //   1. appsettings.JwtSettings:SecretKey (operator-configured, production)
    //   2. %APPDATA%\ZalvoFen\jwt.key (auto-generated, local development)
    private static readonly byte[] _staticKey;

    static AuthService()
    {
        // Reads appsettings.json from the application base directory by itself, apart from any
        // host configuration. The file is optional, so without it the lookup yields null and the
        // file key is used.
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .Build();

        var configuredKey = config["JwtSettings:SecretKey"];
        // A null or empty value, or one exactly equal to that literal, falls through to the key
        // file.
        if (!string.IsNullOrEmpty(configuredKey) && configuredKey != "CHANGE_ME_TO_A_RANDOM_KEY")
        {
            var keyBytes = Encoding.UTF8.GetBytes(configuredKey);
            // Length is counted in UTF-8 bytes, not characters. A 32-letter ASCII secret is used
            // as is. A 20-letter secret, or 32 characters that include any multi-byte letter, is
            // hashed down to 32 bytes.
            _staticKey = keyBytes.Length == 32 ? keyBytes : SHA256.HashData(keyBytes);
            return;
        }

        // Local development only: load (or generate) a persisted key in APPDATA
        var keyDir  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalvoFen");
        var keyFile = Path.Combine(keyDir, "jwt.key");

        if (File.Exists(keyFile))
        {
            try
            {
                _staticKey = ProtectedData.Unprotect(
                    File.ReadAllBytes(keyFile), null, DataProtectionScope.CurrentUser);
            }
            catch
            {
                // Key file is corrupt or from a different machine — regenerate
                _staticKey = GenerateAndSaveJwtKey(keyFile, keyDir);
            }

            // A blob that decrypts to anything other than exactly 32 bytes is replaced the same
            // way, overwriting the file.
            if (_staticKey.Length != 32)
                _staticKey = GenerateAndSaveJwtKey(keyFile, keyDir);
        }
        else
        {
            _staticKey = GenerateAndSaveJwtKey(keyFile, keyDir);
        }
    }

    private static byte[] GenerateAndSaveJwtKey(string keyFile, string keyDir)
    {
        // Creates the folder if it is absent. WriteAllBytes replaces any existing file, and the
        // static constructor calls this only when the stored key is missing or unusable.
        Directory.CreateDirectory(keyDir);
        var newKey = RandomNumberGenerator.GetBytes(32); // 256-bit key
        // Encrypt key at rest with DPAPI
        var encryptedKey = ProtectedData.Protect(newKey, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(keyFile, encryptedKey);
        return newKey;
    }

    public AuthService(IUnitOfWork unitOfWork, IPasswordHasher passwordHasher)
    {
        _unitOfWork     = unitOfWork;
        _passwordHasher = passwordHasher;
    }

    public async Task<string?> LoginAsync(string username, string password)
    {
        var user = await _unitOfWork.Repository<SystemUser>().Query()
            .FirstOrDefaultAsync(x => x.Username == username);

        // Unknown user, inactive account and wrong password all raise the same plain Exception.
        // Short-circuiting skips hash verification when no active user is found.
        if (user == null || !user.IsActive || !_passwordHasher.VerifyPassword(password, user.PasswordHash))
        {
            throw new Exception("اسم المستخدم أو كلمة المرور غير صحيحة.");
        }

        user.UpdateLastLogin();
        await _unitOfWork.SaveChangesAsync();

        // Generate JWT Token
        var tokenHandler = new JwtSecurityTokenHandler();
        // No issuer or audience is set. The role claim uses the enum's ToString name, and expiry
        // is seven days after the current UTC time.
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.Username),
                new Claim(ClaimTypes.Role, user.Role.ToString())
            }),
            Expires          = DateTime.UtcNow.AddDays(7),
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(_staticKey),
                SecurityAlgorithms.HmacSha256Signature)
        };

        var token = tokenHandler.CreateToken(tokenDescriptor);
        return tokenHandler.WriteToken(token);
    }
}
