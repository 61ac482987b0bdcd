namespace ZalvoFen.Wpf
{
    /// <summary>
    /// Process-wide static state shared by every window, and Clear resets Token to null.
    /// </summary>
    public static class SecurityContext
    {
        /// <summary>
        /// Global storage for the authenticated user's token.
        /// </summary>
        public static string? Token { get; set; }

        /// <summary>
        /// Clears the security context upon logout.
        /// </summary>
        public static void Clear()
        {
            Token = null;
        }
    }
}
