/*
 * Covers the subscription service and repository against a fresh SQLite database per test:
 * creating a subscription from a seeded service, with its price, billing cycle, next billing date
 * and tenant hostname, and the provisioning task it queues; the status rules for suspend, resume
 * and cancel; renewal from an invoice; and the repository's lookups. Services and subscriptions
 * are seeded through TestHost, calls under test share the host's scope, and results are read back
 * through new contexts.
 */
using Microsoft.EntityFrameworkCore;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Enums;
using CalroDor.Services.Core.Interfaces.Repositories;
using CalroDor.Services.Core.Interfaces.Services;

namespace CalroDor.Services.Infrastructure.Tests;

public class SubscriptionTests
{
    [Fact]
    public async Task CreateSubscription_SavesPendingPaymentAndQueuesTenantTask()
    {
        await using var host = await TestHost.CreateAsync();
        var service = await host.SeedServiceAsync();

        // The fourth argument is the subdomain; it becomes the hostname alice-shop.hosting.example
        // and the subdomain in the tenant task's config.
        var result = await host.Get<ISubscriptionService>().CreateSubscriptionAsync("alice", service.Id, "Monthly", "alice-shop");

        Assert.True(result.IsSuccess);
        Assert.True(result.RequiresPayment);
        var saved = await host.NewDb().Subscriptions.SingleAsync();
        Assert.Equal((SubscriptionStatus.PendingPayment, 10m, "alice-shop.hosting.example"), (saved.Status, saved.PriceGBP, saved.TenantHostname));
        // Monthly billing puts the next billing date one month after creation; the one-minute
        // window allows for the time between the call and this check.
        Assert.InRange(saved.NextBillingDate!.Value, DateTime.UtcNow.AddMonths(1).AddMinutes(-1), DateTime.UtcNow.AddMonths(1));
        var task = Assert.Single(await host.Get<IProvisioningService>().GetSubscriptionTasksAsync(saved.Id));
        // Tenant creation is queued at priority 1 and stays Pending until the queue runs it.
        Assert.Equal(("BasicTenant", 1, ProvisioningTaskStatus.Pending), (task.ProviderType, task.Priority, task.Status));
        Assert.Equal("""{"userId":"alice","subdomain":"alice-shop","displayName":"alice-shop\u0027s Site"}""", task.ProviderConfigJson);
    }

    /// <summary>
    /// An id in no row gives Service not found, an inactive service is refused, and a cycle that
    /// names no BillingCycle is refused; 7 is a number but matches no cycle, unlike 1 below.
    /// </summary>
    [Theory]
    [InlineData("unknown", "Monthly", "Service not found")]
    [InlineData("inactive", "Monthly", "Service is not currently available")]
    [InlineData("active", "Weekly", "Invalid billing cycle")]
    [InlineData("active", "7", "Invalid billing cycle")]
    public async Task CreateSubscription_RefusesUnknownOrInactiveServiceAndUndefinedCycle(string service, string cycle, string error)
    {
        await using var host = await TestHost.CreateAsync();
        // Only the unknown case skips seeding, and only the active case seeds an active service.
        var serviceId = service == "unknown" ? Guid.NewGuid() : (await host.SeedServiceAsync(isActive: service == "active")).Id;

        var result = await host.Get<ISubscriptionService>().CreateSubscriptionAsync("bob", serviceId, cycle, "bob");

        Assert.False(result.IsSuccess);
        Assert.Equal(error, result.ErrorMessage);
    }

    /// <summary>
    /// An existing PendingPayment or Active subscription to the same service blocks a new one;
    /// Suspended and Cancelled do not.
    /// </summary>
    [Theory]
    [InlineData(SubscriptionStatus.PendingPayment, false)]
    [InlineData(SubscriptionStatus.Active, false)]
    [InlineData(SubscriptionStatus.Suspended, true)]
    [InlineData(SubscriptionStatus.Cancelled, true)]
    public async Task CreateSubscription_IsBlockedOnlyByActiveOrPendingSubscription(SubscriptionStatus existing, bool allowed)
    {
        await using var host = await TestHost.CreateAsync();
        var subscription = await host.SeedSubscriptionAsync("carol", existing);

        // Same user and same service id as the seeded subscription, with no subdomain given.
        var result = await host.Get<ISubscriptionService>().CreateSubscriptionAsync("carol", subscription.ServiceId, "Monthly");

        Assert.Equal(allowed, result.IsSuccess);
        Assert.Equal(allowed ? null : "You already have an active subscription for this service", result.ErrorMessage);
    }

    /// <summary>
    /// Cycle names match without regard to case and 1 maps to Monthly; Monthly takes the service's
    /// 10 and Annual its 100. OneTime is priced at 0, and a free service becomes OneTime at 0
    /// whatever cycle is asked for, so neither needs payment.
    /// </summary>
    [Theory]
    [InlineData("Monthly", false, BillingCycle.Monthly, 10, true)]
    [InlineData("annual", false, BillingCycle.Annual, 100, true)]
    [InlineData("1", false, BillingCycle.Monthly, 10, true)]
    [InlineData("OneTime", false, BillingCycle.OneTime, 0, false)]
    [InlineData("Annual", true, BillingCycle.OneTime, 0, false)]
    public async Task CreateSubscription_PricesByCycleAndMakesFreeServicesOneTime(string cycle, bool isFree, BillingCycle expectedCycle, int expectedPrice, bool requiresPayment)
    {
        await using var host = await TestHost.CreateAsync();
        var service = await host.SeedServiceAsync(isFree: isFree);

        var result = await host.Get<ISubscriptionService>().CreateSubscriptionAsync("dave", service.Id, cycle);

        var subscription = result.Subscription!;
        Assert.Equal((expectedCycle, (decimal)expectedPrice, requiresPayment), (subscription.BillingCycle, subscription.PriceGBP, result.RequiresPayment));
        // Only recurring cycles get a next billing date.
        Assert.Equal(expectedCycle != BillingCycle.OneTime, subscription.NextBillingDate.HasValue);
    }

    /// <summary>
    /// PrivateWebCP on the service is queued as BasicTenant with the tenant config, another named
    /// provider is queued as named with an empty JSON object, and no provider type on a service
    /// that is not BasicWebHosting queues nothing, whereas the first test's BasicWebHosting service
    /// with no type gets a BasicTenant task.
    /// </summary>
    [Theory]
    [InlineData("PrivateWebCP", ServiceType.Other, "BasicTenant")]
    [InlineData("Placeholder", ServiceType.BasicWebHosting, "Placeholder")]
    [InlineData(null, ServiceType.Other, null)]
    public async Task CreateSubscription_QueuesTaskByProviderType(string? providerType, ServiceType serviceType, string? expectedProvider)
    {
        await using var host = await TestHost.CreateAsync();
        var service = await host.SeedServiceAsync(providerType, serviceType);

        var result = await host.Get<ISubscriptionService>().CreateSubscriptionAsync("erin", service.Id, "Monthly", "erin");

        var tasks = await host.Get<IProvisioningService>().GetSubscriptionTasksAsync(result.Subscription!.Id);
        // SingleOrDefault also checks that at most one task was queued.
        Assert.Equal(expectedProvider, tasks.SingleOrDefault()?.ProviderType);
        Assert.Equal(expectedProvider switch
        {
            "BasicTenant" => """{"userId":"erin","subdomain":"erin","displayName":"erin\u0027s Site"}""",
            null => null,
            _ => "{}"
        }, tasks.SingleOrDefault()?.ProviderConfigJson);
    }

    [Fact]
    public async Task GetSubscription_IncludesServiceCategoryAndFiveNewestInvoices()
    {
        await using var host = await TestHost.CreateAsync();
        var subscription = await host.SeedSubscriptionAsync("frank", SubscriptionStatus.Active);
        var db = host.NewDb();
        // Six invoices created 1 to 6 days ago; INV-6 is the oldest and must be left out of the
        // five newest.
        db.Invoices.AddRange(Enumerable.Range(1, 6).Select(days => new Invoice
        {
            SubscriptionId = subscription.Id, UserId = "frank", InvoiceNumber = $"INV-{days}", CreatedAt = DateTime.UtcNow.AddDays(-days)
        }));
        await db.SaveChangesAsync();
        var subscriptions = host.Get<ISubscriptionService>();

        var found = await subscriptions.GetSubscriptionAsync(subscription.Id);

        Assert.Equal("Web", found!.Service.Category!.Name);
        // Sorted before comparing, so only which invoices are loaded is checked, not their order.
        Assert.Equal(new[] { "INV-1", "INV-2", "INV-3", "INV-4", "INV-5" }, found.Invoices.Select(i => i.InvoiceNumber).Order());
        // The user's listing loads the service and its category as well.
        Assert.Equal("Web", Assert.Single(await subscriptions.GetUserSubscriptionsAsync("frank")).Service.Category!.Name);
    }

    [Fact]
    public async Task Repository_FindsOverdueByStatusAndHostnameAndDeletes()
    {
        await using var host = await TestHost.CreateAsync();
        // Only this one is Active with a past billing date, so it alone is overdue; the suspended
        // one is also past due but its status keeps it out.
        var overdue = await host.SeedSubscriptionAsync("gina", SubscriptionStatus.Active, s =>
        {
            s.NextBillingDate = DateTime.UtcNow.AddDays(-1);
            s.TenantHostname = "gina.hosting.example";
        });
        var current = await host.SeedSubscriptionAsync("gina", SubscriptionStatus.Active, s => s.NextBillingDate = DateTime.UtcNow.AddDays(1));
        var suspended = await host.SeedSubscriptionAsync("gina", SubscriptionStatus.Suspended, s => s.NextBillingDate = DateTime.UtcNow.AddDays(-1));
        var repository = host.Get<ISubscriptionRepository>();

        Assert.Equal(overdue.Id, Assert.Single(await repository.GetOverdueAsync()).Id);
        Assert.Equal(suspended.Id, Assert.Single(await repository.GetByStatusAsync(SubscriptionStatus.Suspended)).Id);
        Assert.Equal(overdue.Id, (await repository.GetByHostnameAsync("gina.hosting.example"))!.Id);
        // Checked through a new context, so the row itself must be gone, not just the tracked
        // entity.
        await repository.DeleteAsync(current.Id);
        Assert.Null(await host.NewDb().Subscriptions.FindAsync(current.Id));
    }

    [Fact]
    public async Task SuspendResumeCancel_SetAndClearGracePeriodAndEndTheSubscription()
    {
        await using var host = await TestHost.CreateAsync();
        var subscription = await host.SeedSubscriptionAsync("hana", SubscriptionStatus.Active);
        var subscriptions = host.Get<ISubscriptionService>();

        await subscriptions.SuspendSubscriptionAsync(subscription.Id);
        var suspended = await host.NewDb().Subscriptions.FindAsync(subscription.Id);
        Assert.Equal(SubscriptionStatus.Suspended, suspended!.Status);
        // Suspending sets a grace period ending seven days from now.
        Assert.InRange(suspended.GracePeriodEndsAt!.Value, DateTime.UtcNow.AddDays(7).AddMinutes(-1), DateTime.UtcNow.AddDays(7));

        await subscriptions.ResumeSubscriptionAsync(subscription.Id);
        var resumed = await host.NewDb().Subscriptions.FindAsync(subscription.Id);
        Assert.Equal((SubscriptionStatus.Active, null), (resumed!.Status, resumed.GracePeriodEndsAt));

        await subscriptions.CancelSubscriptionAsync(subscription.Id);
        var cancelled = await host.NewDb().Subscriptions.FindAsync(subscription.Id);
        // Cancelling also turns off AutoRenew and sets an EndDate.
        Assert.Equal((SubscriptionStatus.Cancelled, false), (cancelled!.Status, cancelled.AutoRenew));
        Assert.NotNull(cancelled.EndDate);
    }

    [Fact]
    public async Task SuspendResumeCancel_RefuseUnknownSubscriptionOrWrongStatus()
    {
        await using var host = await TestHost.CreateAsync();
        var pending = await host.SeedSubscriptionAsync("ivan", SubscriptionStatus.PendingPayment);
        var cancelled = await host.SeedSubscriptionAsync("ivan", SubscriptionStatus.Cancelled);
        var subscriptions = host.Get<ISubscriptionService>();
        var unknown = Guid.NewGuid();

        // All three operations give the same message for an unknown id.
        foreach (var call in new Func<Guid, Task>[] { id => subscriptions.SuspendSubscriptionAsync(id), id => subscriptions.ResumeSubscriptionAsync(id), id => subscriptions.CancelSubscriptionAsync(id) })
        {
            Assert.Equal("Subscription not found", (await Assert.ThrowsAsync<InvalidOperationException>(() => call(unknown))).Message);
        }
        // PendingPayment can be neither suspended nor resumed, and a Cancelled subscription cannot
        // be cancelled again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => subscriptions.SuspendSubscriptionAsync(pending.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => subscriptions.ResumeSubscriptionAsync(pending.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => subscriptions.CancelSubscriptionAsync(cancelled.Id));
        // The refused calls leave the pending subscription's status unchanged.
        Assert.Equal(SubscriptionStatus.PendingPayment, (await host.NewDb().Subscriptions.FindAsync(pending.Id))!.Status);
    }

    [Fact]
    public async Task RenewSubscription_MovesNextBillingDateOnOneCycleFromItsInvoice()
    {
        await using var host = await TestHost.CreateAsync();
        // The old billing date is a day in the past, so a year counted from it would fall a day
        // short of the window below; the renewed date must land about one Annual cycle from now.
        var subscription = await host.SeedSubscriptionAsync("jack", SubscriptionStatus.Active, s =>
        {
            s.BillingCycle = BillingCycle.Annual;
            s.NextBillingDate = DateTime.UtcNow.AddDays(-1);
        });
        var invoice = await host.Get<IInvoicingService>().CreateInvoiceAsync(subscription.Id, 100m, DateTime.UtcNow);
        var subscriptions = host.Get<ISubscriptionService>();

        // Renewal is driven by the invoice id alone, and the subscription is reached through that
        // invoice.
        await subscriptions.RenewSubscriptionAsync(invoice.Id);

        var renewed = await host.NewDb().Subscriptions.FindAsync(subscription.Id);
        Assert.InRange(renewed!.NextBillingDate!.Value, DateTime.UtcNow.AddYears(1).AddMinutes(-1), DateTime.UtcNow.AddYears(1));
        Assert.Equal("Invoice not found", (await Assert.ThrowsAsync<InvalidOperationException>(() => subscriptions.RenewSubscriptionAsync(Guid.NewGuid()))).Message);
    }
}
