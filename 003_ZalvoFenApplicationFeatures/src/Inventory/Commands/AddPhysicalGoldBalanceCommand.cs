/*
 * MediatR request answering with a bool that carries karat, weight, gold type and optional notes,
 * each set from the matching constructor argument.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Inventory.Commands;

public class AddPhysicalGoldBalanceCommand : IRequest<bool>
{
    public int Karat { get; set; }
    public decimal Weight { get; set; }
    public string GoldType { get; set; }
    public string? Notes { get; set; }

    public AddPhysicalGoldBalanceCommand(int karat, decimal weight, string goldType, string? notes)
    {
        Karat = karat;
        Weight = weight;
        GoldType = goldType;
        Notes = notes;
    }
}
