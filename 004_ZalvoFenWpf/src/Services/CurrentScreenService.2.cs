/*
 * Keeps the last screen key set; it stays empty until SetCurrentScreen is first called.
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
