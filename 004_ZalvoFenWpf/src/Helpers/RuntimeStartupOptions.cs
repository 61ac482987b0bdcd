namespace ZalvoFen.Wpf.Helpers;

/// <summary>
/// Recognizes the command-line switch that asks the application to start without external hosted services.
/// </summary>
public static class RuntimeStartupOptions
{
    public const string SuppressExternalIntegrationsArgument = "--startup-no-external-integrations";

    public static bool SuppressExternalHostedServices(IEnumerable<string> arguments)
    {
        // Matching ignores case and needs the whole argument, so prefixed or valued forms such as
        // "--x=1" do not match.
        foreach (var argument in arguments)
            if (string.Equals(argument, SuppressExternalIntegrationsArgument, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
