using CalroDor.Services.Core.Entities;

namespace CalroDor.Services.Core.Interfaces.Services;

/// <summary>
/// Subscription management
/// </summary>
public interface ISubscriptionService
{
    Task<CreateSubscriptionResult> CreateSubscriptionAsync(string userId, Guid serviceId, string billingCycle, string? subdomain = null, CancellationToken cancellationToken = default);
    Task<Subscription?> GetSubscriptionAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IEnumerable<Subscription>> GetUserSubscriptionsAsync(string userId, CancellationToken cancellationToken = default);
    Task SuspendSubscriptionAsync(Guid id, CancellationToken cancellationToken = default);
    Task ResumeSubscriptionAsync(Guid id, CancellationToken cancellationToken = default);
    Task CancelSubscriptionAsync(Guid id, CancellationToken cancellationToken = default);
    Task RenewSubscriptionAsync(Guid invoiceId, CancellationToken cancellationToken = default);
}
