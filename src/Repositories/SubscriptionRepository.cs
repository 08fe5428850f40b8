/*
 * Reads and writes Subscription entities through the shared EF Core context. Queries eagerly load
 * the related Service, and some also load its Category. Each write method saves immediately, so
 * callers do not call SaveChanges themselves.
 */
using Microsoft.EntityFrameworkCore;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Enums;
using CalroDor.Services.Core.Interfaces.Repositories;
using CalroDor.Services.Infrastructure.Data;

namespace CalroDor.Services.Infrastructure.Repositories;

public class SubscriptionRepository : ISubscriptionRepository
{
    private readonly ServicesDbContext _context;

    public SubscriptionRepository(ServicesDbContext context)
    {
        _context = context;
    }

    public async Task<Subscription?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The filtered include loads only the five most recent invoices, newest first, so callers
        // never see the full invoice history through this method.
        return await _context.Subscriptions
            .Include(s => s.Service)
            .ThenInclude(svc => svc.Category)
            .Include(s => s.Invoices.OrderByDescending(i => i.CreatedAt).Take(5))
            .FirstOrDefaultAsync(s => s.Id == id, cancellationToken);
    }

    public async Task<IEnumerable<Subscription>> GetByUserIdAsync(
        string userId,
        CancellationToken cancellationToken = default)
    {
        return await _context.Subscriptions
            .Include(s => s.Service)
            .ThenInclude(svc => svc.Category)
            .Where(s => s.UserId == userId)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    public async Task<IEnumerable<Subscription>> GetByStatusAsync(
        SubscriptionStatus status,
        CancellationToken cancellationToken = default)
    {
        // Unlike the user query, the service's Category is not loaded here.
        return await _context.Subscriptions
            .Include(s => s.Service)
            .Where(s => s.Status == status)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    public async Task<IEnumerable<Subscription>> GetOverdueAsync(CancellationToken cancellationToken = default)
    {
        // Captured once so the whole query compares against a single instant; only active
        // subscriptions strictly past their billing date match, oldest due date first.
        var now = DateTime.UtcNow;
        return await _context.Subscriptions
            .Include(s => s.Service)
            .Where(s => s.Status == SubscriptionStatus.Active && 
                       s.NextBillingDate.HasValue && 
                       s.NextBillingDate < now)
            .OrderBy(s => s.NextBillingDate)
            .ToListAsync(cancellationToken);
    }

    public async Task<Subscription?> GetByHostnameAsync(string hostname, CancellationToken cancellationToken = default)
    {
        // Exact match; with no ordering, which subscription is returned when several share a
        // hostname is not defined.
        return await _context.Subscriptions
            .Include(s => s.Service)
            .FirstOrDefaultAsync(s => s.TenantHostname == hostname, cancellationToken);
    }

    public async Task<Subscription> AddAsync(Subscription subscription, CancellationToken cancellationToken = default)
    {
        _context.Subscriptions.Add(subscription);
        await _context.SaveChangesAsync(cancellationToken);
        return subscription;
    }

    public async Task UpdateAsync(Subscription subscription, CancellationToken cancellationToken = default)
    {
        // Stamped before Update so the new timestamp is written in the same save.
        subscription.UpdatedAt = DateTime.UtcNow;
        // Update attaches the entity and marks it modified, so every column is written, not just
        // the changed ones.
        _context.Subscriptions.Update(subscription);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // FindAsync returns an already tracked entity without a query when one exists; an unknown
        // id makes the delete a silent no-op.
        var subscription = await _context.Subscriptions.FindAsync(new object[] { id }, cancellationToken);
        if (subscription is not null)
        {
            _context.Subscriptions.Remove(subscription);
            await _context.SaveChangesAsync(cancellationToken);
        }
    }
}
