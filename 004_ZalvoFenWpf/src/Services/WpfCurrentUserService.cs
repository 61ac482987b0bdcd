/*
 * Holds the signed-in user's id, name and role for the process, and ties id and role together with
 * an HMAC-SHA256 signature keyed by random bytes generated once per process. Setting UserId or
 * Role recomputes the signature, and IsAuthenticated recomputes and compares it, so authentication
 * needs both a non-empty id and a non-empty role. IsAdmin also requires the role to be exactly
 * Admin or Manager, compared case-sensitively.
 */
using ZalvoFen.Application.Common.Interfaces;
using System.Security.Cryptography;
using System.Text;

namespace ZalvoFen.Wpf.Services;

public class WpfCurrentUserService : ICurrentUserService
{
    /// <summary>
    /// The key exists only in memory and is new on every start, so a signature never carries over
    /// to another process.
    /// </summary>
    private readonly static byte[] _secretKey = RandomNumberGenerator.GetBytes(32);
    private string? _userId;
    private string? _role;
    private string? _signature;

    public string? UserId 
    { 
        get => _userId; 
        set { _userId = value; UpdateSignature(); } 
    }
    
    public string? UserName { get; set; }
    
    public string? Role 
    { 
        get => _role; 
        set { _role = value; UpdateSignature(); } 
    }

    public bool IsAuthenticated => !string.IsNullOrEmpty(UserId) && VerifySignature();
    public bool IsAdmin => IsAuthenticated && (Role == "Admin" || Role == "Manager");

    private void UpdateSignature()
    {
        if (string.IsNullOrEmpty(_userId) || string.IsNullOrEmpty(_role))
        {
            _signature = null;
            return;
        }

        using var hmac = new HMACSHA256(_secretKey);
        byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(_userId + ":" + _role));
        _signature = Convert.ToBase64String(hash);
    }

    private bool VerifySignature()
    {
        if (string.IsNullOrEmpty(_userId) || string.IsNullOrEmpty(_role) || string.IsNullOrEmpty(_signature))
            return false;

        using var hmac = new HMACSHA256(_secretKey);
        byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(_userId + ":" + _role));
        string expectedSignature = Convert.ToBase64String(hash);
        
        return _signature == expectedSignature;
    }
}
