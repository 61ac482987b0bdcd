/*
 * Labels a gold item's origin by barcode. It checks whether any scrap-vault transaction with
 * negative weight has a reference equal to either the bare barcode or a conversion-reference
 * string built from it. If one exists, it returns the ScrapVault label; otherwise it returns
 * NewPurchases.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoFen.Application.Features.Inventory;

public class GetGoldItemOriginHandler : IRequestHandler<GetGoldItemOriginQuery, string>
{
    public const string ScrapVault = "خزنة الكسر";
    public const string NewPurchases = "ذهب المشتريات (جديد)";
    private readonly IUnitOfWork _unitOfWork;

    public GetGoldItemOriginHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task<string> Handle(GetGoldItemOriginQuery request, CancellationToken ct)
    {
        // Matching is exact string equality, so a reference counts only if it carries this fixed
        // prefix followed by the barcode with nothing else.
        var conversionReference = $"تحويل بضاعة مستعملة: {request.Barcode}";
        
        // Check if there's an outgoing scrap vault transaction linked to this item
        var isScrap = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.ScrapVaultTransaction>()
            .Query()
            .AnyAsync(x => (x.Reference == request.Barcode || x.Reference == conversionReference) && x.Weight < 0, ct);
        
        return isScrap ? ScrapVault : NewPurchases;
    }
}
