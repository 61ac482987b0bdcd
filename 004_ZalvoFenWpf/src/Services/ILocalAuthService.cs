using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Wpf.Services
{
    /// <summary>
    /// خدمة المصادقة المحلية: تسجيل الدخول والخروج.
    /// </summary>
    public interface ILocalAuthService
    {
        /// <summary>
        /// Login is async and reports success as a bool; Logout is synchronous.
        /// </summary>
        Task<bool> LoginAsync(string username, string password);
        void Logout();
    }
}
