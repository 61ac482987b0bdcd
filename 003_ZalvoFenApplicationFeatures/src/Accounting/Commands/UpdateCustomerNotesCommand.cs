/*
 * Defines a MediatR request to change a customer's notes, plus a helper that finds the
 * CustomerLedger by id, sets its notes and saves them through the unit of work.
 */
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting.Commands;

public record UpdateCustomerNotesCommand(Guid CustomerId, string? Notes)
    : IRequest<CustomerLedgerCommandResult>;

public static class CustomerNotes
{
    public static async Task<bool> SaveAsync(
        IUnitOfWork unitOfWork, Guid customerId, string? notes, CancellationToken ct = default)
    {
        var customer = await unitOfWork.Repository<Domain.Entities.CustomerLedger>()
            .Query()
            .FirstOrDefaultAsync(x => x.Id == customerId, ct);
        // An unknown id returns false, and nothing is saved.
        if (customer == null) return false;

        customer.SetNotes(notes);
        // The entity is marked updated before SaveChangesAsync, which writes the change.
        unitOfWork.Repository<Domain.Entities.CustomerLedger>().Update(customer);
        await unitOfWork.SaveChangesAsync(ct);
        return true;
    }
}
