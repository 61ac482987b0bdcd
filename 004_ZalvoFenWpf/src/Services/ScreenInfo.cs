namespace ZalvoFen.Wpf.Services
{
    /// <summary>
    /// One screen's help text in <see cref="ScreenRegistry"/>, read by the screen assistant.
    /// </summary>
    public class ScreenInfo
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public List<string> Features { get; set; } = new();
        public List<string> Fields { get; set; } = new();
        public List<string> Buttons { get; set; } = new();
        public string HowToUse { get; set; } = string.Empty;
    }
}
