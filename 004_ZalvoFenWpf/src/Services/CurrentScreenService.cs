/*
 * Keeps the last key passed to SetCurrentScreen; the key is empty until the first call.
 */
namespace ZalvoFen.Wpf.Services
{
    public class CurrentScreenService : ICurrentScreenService
    {
        public string CurrentScreenKey { get; private set; } = string.Empty;

        public void SetCurrentScreen(string key)
        {
            CurrentScreenKey = key;
        }
    }
}
