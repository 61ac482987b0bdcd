/*
 * Asynchronous username/password login that reports success as a bool, plus a synchronous logout.
 */
namespace ZalvoFen.Wpf.Services;

public interface ILocalAuthService
{
    Task<bool> LoginAsync(string username, string password);
    void Logout();
}
