using Microsoft.EntityFrameworkCore;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Interfaces.Repositories;
using CalroDor.Services.Infrastructure.Data;

namespace CalroDor.Services.Infrastructure.Repositories;

public class InvoiceRepository : IInvoiceRepository
{
    private readonly ServicesDbContext _context;

    public InvoiceRepository(ServicesDbContext context)
    {
        _context = context;
    }

    public async Task<Invoice?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.Invoices.FirstOrDefaultAsync(i => i.Id == id, cancellationToken);
    }

    /// <summary>
    /// Returns the user's invoices, newest first.
    /// </summary>
    public async Task<IEnumerable<Invoice>> GetByUserIdAsync(
        string userId,
        CancellationToken cancellationToken = default)
    {
        return await _context.Invoices
            .Where(i => i.UserId == userId)
            .OrderByDescending(i => i.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    public async Task<Invoice> AddAsync(Invoice invoice, CancellationToken cancellationToken = default)
    {
        _context.Invoices.Add(invoice);
        await _context.SaveChangesAsync(cancellationToken);
        return invoice;
    }

    public async Task UpdateAsync(Invoice invoice, CancellationToken cancellationToken = default)
    {
        _context.Invoices.Update(invoice);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
