/*
 * Creates a user's subscription to a service, prices it by billing cycle, and queues a
 * "create_tenant" provisioning task when the service has a provider type. New subscriptions always
 * start PendingPayment. They become Active elsewhere: in ProvisioningService for zero-price ones,
 * and in InvoicingService when an invoice is paid. The other methods move a stored subscription
 * between Active, Suspended and Cancelled, or push its next billing date forward from an invoice.
 * Each change loads the subscription, checks its status and saves it back through the repository.
 */
using Microsoft.Extensions.Logging;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Enums;
using CalroDor.Services.Core.Interfaces.Repositories;
using CalroDor.Services.Core.Interfaces.Services;

namespace CalroDor.Services.Infrastructure.Services;

/// <summary>
/// Service for subscription management
/// </summary>
public class SubscriptionService : ISubscriptionService
{
    private readonly ISubscriptionRepository _subscriptionRepository;
    private readonly IServiceRepository _serviceRepository;
    /// <summary>
    /// Read only by RenewSubscriptionAsync, to find the subscription an invoice belongs to; no
    /// invoice is created here.
    /// </summary>
    private readonly IInvoiceRepository _invoiceRepository;
    private readonly IProvisioningService _provisioningService;
    private readonly ILogger<SubscriptionService> _logger;

    public SubscriptionService(
        ISubscriptionRepository subscriptionRepository,
        IServiceRepository serviceRepository,
        IInvoiceRepository invoiceRepository,
        IProvisioningService provisioningService,
        ILogger<SubscriptionService> logger)
    {
        _subscriptionRepository = subscriptionRepository;
        _serviceRepository = serviceRepository;
        _invoiceRepository = invoiceRepository;
        _provisioningService = provisioningService;
        _logger = logger;
    }

    /// <summary>
    /// Returns a failure result for an unknown or inactive service, an unparsable or undefined
    /// billing cycle, or an existing Active or PendingPayment subscription to the same service.
    /// Suspended or cancelled ones do not block a new one.
    /// </summary>
    public async Task<CreateSubscriptionResult> CreateSubscriptionAsync(string userId, Guid serviceId, string billingCycle, string? subdomain = null, CancellationToken cancellationToken = default)
    {
        var service = await _serviceRepository.GetByIdAsync(serviceId, cancellationToken);
        if (service == null)
        {
            return CreateSubscriptionResult.Failure("Service not found");
        }

        if (!service.IsActive)
        {
            return CreateSubscriptionResult.Failure("Service is not currently available");
        }

        // Parsing ignores case, so "monthly" and "Monthly" both work. Only defined enum names or
        // their numbers are accepted.
        if (!Enum.TryParse<BillingCycle>(billingCycle, true, out var cycle) || !Enum.IsDefined(cycle))
        {
            // TryParse alone accepts any integer text, such as "99", as a BillingCycle value.
            // IsDefined is what rejects numbers that name no member.
            return CreateSubscriptionResult.Failure("Invalid billing cycle");
        }

        // Check for existing active subscription
        var existingSubscriptions = await _subscriptionRepository.GetByUserIdAsync(userId, cancellationToken);
        // Only subscriptions to the same service count, so a user can hold active subscriptions to
        // several different services.
        var existingActive = existingSubscriptions.FirstOrDefault(s =>
            s.ServiceId == serviceId &&
            (s.Status == SubscriptionStatus.Active || s.Status == SubscriptionStatus.PendingPayment));

        if (existingActive != null)
        {
            return CreateSubscriptionResult.Failure("You already have an active subscription for this service");
        }

        // Calculate price
        decimal price = cycle switch
        {
            BillingCycle.OneTime => 0m,
            BillingCycle.Monthly => service.MonthlyPriceGBP ?? 0m,
            BillingCycle.Annual => service.AnnualPriceGBP ?? 0m,
            _ => 0m
        };

        // At this point OneTime is always free, and a missing monthly or annual price has become
        // 0. A free service then overrides the requested cycle, so asking for Annual stores
        // OneTime with price 0 and no next billing date.
        if (service.IsFree)
        {
            cycle = BillingCycle.OneTime;
            price = 0m;
        }

        // Create subscription
        var subscription = new Subscription
        {
            UserId = userId,
            ServiceId = serviceId,
            BillingCycle = cycle,
            PriceGBP = price,
            Status = SubscriptionStatus.PendingPayment,
            StartDate = DateTime.UtcNow,
            NextBillingDate = CalculateNextBillingDate(cycle),
            AutoRenew = true,
            TenantHostname = !string.IsNullOrEmpty(subdomain) ? $"{subdomain}.hosting.example" : null
        };

        // The subscription is saved before provisioning is queued, so if queueing throws it stays
        // stored without a task. TenantHostname is the subdomain plus a fixed domain, or null when
        // no subdomain was given.
        await _subscriptionRepository.AddAsync(subscription, cancellationToken);

        _logger.LogInformation(
            "Created subscription {SubscriptionId} for user {UserId}, service {ServiceName}",
            subscription.Id, userId, service.Name);

        // Queue provisioning if needed
        var providerType = service.ProvisioningProviderType;

        // Robust check for Basic Web Hosting / Private Web CP
        if (string.Equals(providerType, "PrivateWebCP", StringComparison.OrdinalIgnoreCase) ||
           (string.IsNullOrEmpty(providerType) && service.ServiceType == ServiceType.BasicWebHosting))
        {
            _logger.LogInformation("Using BasicTenant provisioning for service {ServiceName} (Subdomain: {Subdomain})", service.Name, subdomain);
            // A "PrivateWebCP" type in any case, or an empty type on a BasicWebHosting service,
            // becomes "BasicTenant". Any other service with no provider type gets no provisioning
            // task.
            providerType = "BasicTenant";
        }

        if (!string.IsNullOrEmpty(providerType))
        {
            // Only the exact "BasicTenant" string gets the tenant config. With no subdomain,
            // subdomain serializes as null and displayName becomes "'s Site". Other providers get
            // an empty JSON object.
            var providerConfig = providerType == "BasicTenant"
                ? System.Text.Json.JsonSerializer.Serialize(new { userId, subdomain, displayName = $"{subdomain}'s Site" })
                : "{}"; // Default empty config

            // Queued with priority 1 instead of the default 5 that QueueTaskAsync uses.
            await _provisioningService.QueueTaskAsync(
                subscription.Id,
                "create_tenant",
                providerType,
                providerConfig,
                priority: 1,
                cancellationToken);
        }

        // For example, a non-free Monthly subscription at 9.99 needs payment. A free service, or
        // one with a missing or zero price, does not.
        var requiresPayment = !service.IsFree && price > 0;

        return CreateSubscriptionResult.Success(subscription, requiresPayment);
    }

    public async Task<Subscription?> GetSubscriptionAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _subscriptionRepository.GetByIdAsync(id, cancellationToken);
    }

    public async Task<IEnumerable<Subscription>> GetUserSubscriptionsAsync(string userId, CancellationToken cancellationToken = default)
    {
        return await _subscriptionRepository.GetByUserIdAsync(userId, cancellationToken);
    }

    public async Task SuspendSubscriptionAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(id, cancellationToken);
        if (subscription == null)
        {
            throw new InvalidOperationException("Subscription not found");
        }

        // Only Active subscriptions can be suspended. The grace period ends 7 days after the call,
        // and this method does nothing else when that time passes.
        if (subscription.Status != SubscriptionStatus.Active)
        {
            throw new InvalidOperationException($"Cannot suspend subscription with status {subscription.Status}");
        }

        subscription.Status = SubscriptionStatus.Suspended;
        subscription.GracePeriodEndsAt = DateTime.UtcNow.AddDays(7);

        await _subscriptionRepository.UpdateAsync(subscription, cancellationToken);

        _logger.LogInformation("Suspended subscription {SubscriptionId}", id);
    }

    public async Task ResumeSubscriptionAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(id, cancellationToken);
        if (subscription == null)
        {
            throw new InvalidOperationException("Subscription not found");
        }

        // Only Suspended subscriptions can resume. The grace period is cleared, but
        // NextBillingDate is not moved.
        if (subscription.Status != SubscriptionStatus.Suspended)
        {
            throw new InvalidOperationException($"Cannot resume subscription with status {subscription.Status}");
        }

        subscription.Status = SubscriptionStatus.Active;
        subscription.GracePeriodEndsAt = null;

        await _subscriptionRepository.UpdateAsync(subscription, cancellationToken);

        _logger.LogInformation("Resumed subscription {SubscriptionId}", id);
    }

    public async Task CancelSubscriptionAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(id, cancellationToken);
        if (subscription == null)
        {
            throw new InvalidOperationException("Subscription not found");
        }

        // Any status other than Cancelled can be cancelled, including PendingPayment and
        // Suspended. Queued provisioning tasks are not touched here.
        if (subscription.Status == SubscriptionStatus.Cancelled)
        {
            throw new InvalidOperationException("Subscription is already cancelled");
        }

        subscription.Status = SubscriptionStatus.Cancelled;
        subscription.EndDate = DateTime.UtcNow;
        subscription.AutoRenew = false;

        await _subscriptionRepository.UpdateAsync(subscription, cancellationToken);

        _logger.LogInformation("Cancelled subscription {SubscriptionId}", id);
    }

    /// <summary>
    /// Moves the next billing date of the invoice's subscription on by one billing cycle from now.
    /// </summary>
    public async Task RenewSubscriptionAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Renewal requested for invoice {InvoiceId}", invoiceId);
        var invoice = await _invoiceRepository.GetByIdAsync(invoiceId, cancellationToken);
        if (invoice == null)
        {
            throw new InvalidOperationException("Invoice not found");
        }

        // An invoice with no subscription, or whose subscription no longer exists, returns without
        // error. The invoice's own status is not checked.
        if (invoice.SubscriptionId.HasValue)
        {
            var subscription = await _subscriptionRepository.GetByIdAsync(invoice.SubscriptionId.Value, cancellationToken);
            if (subscription != null)
            {
                // The new date counts from the call, not from the old billing date: a monthly
                // subscription renewed ten days early still gets a date one month from now.
                // OneTime gives null.
                subscription.NextBillingDate = CalculateNextBillingDate(subscription.BillingCycle);
                await _subscriptionRepository.UpdateAsync(subscription, cancellationToken);

                _logger.LogInformation(
                    "Renewed subscription {SubscriptionId} until {NextBillingDate}",
                    subscription.Id, subscription.NextBillingDate);
            }
        }
    }

    private static DateTime? CalculateNextBillingDate(BillingCycle cycle)
    {
        // Uses UTC now. AddMonths clamps to the last day of a shorter month, so one month after
        // the 31st lands on the 30th or on February's last day.
        return cycle switch
        {
            BillingCycle.Monthly => DateTime.UtcNow.AddMonths(1),
            BillingCycle.Annual => DateTime.UtcNow.AddYears(1),
            _ => null
        };
    }
}
