namespace ZalvoFen.Wpf.Services;

/// <summary>
/// Asks the shell to open the wholesale fixation screen with this supplier selected.
/// </summary>
public record OpenFixationMessage(Guid SupplierId);
