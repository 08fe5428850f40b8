/*
 * Checks the invoicing service against a fresh SQLite database per test: raising numbered invoices
 * for a seeded subscription, starting a payment, and marking an invoice paid. Reads go through a
 * new context, so each assertion sees what was saved rather than objects the service still tracks.
 * The subscription's status after payment is checked for both a pending and a suspended
 * subscription.
 */
using CalroDor.Services.Core.Enums;
using CalroDor.Services.Core.Interfaces.Services;

namespace CalroDor.Services.Infrastructure.Tests;

public class InvoicingTests
{
    [Fact]
    public async Task CreateInvoice_RaisesNumberedUnpaidInvoiceForTheSubscriptionsUser()
    {
        await using var host = await TestHost.CreateAsync();
        var subscription = await host.SeedSubscriptionAsync("kate", SubscriptionStatus.PendingPayment);
        var invoicing = host.Get<IInvoicingService>();

        var first = await invoicing.CreateInvoiceAsync(subscription.Id, 10m, DateTime.UtcNow.AddDays(7));
        var second = await invoicing.CreateInvoiceAsync(subscription.Id, 12m, DateTime.UtcNow.AddDays(14));

        var saved = await invoicing.GetInvoiceAsync(first.Id);
        // The number must be INV-, today's UTC date as yyyyMMdd, then exactly four digits; the
        // doubled braces in the interpolated string yield the regex quantifier {4}.
        Assert.Matches($@"^INV-{DateTime.UtcNow:yyyyMMdd}-\d{{4}}$", saved!.InvoiceNumber);
        Assert.Equal(("kate", 10m, InvoiceStatus.Unpaid, InvoiceType.SubscriptionPayment), (saved.UserId, saved.AmountGBP, saved.Status, saved.InvoiceType));
        // Newest first: the second invoice, created later, comes back ahead of the first.
        Assert.Equal(new[] { second.Id, first.Id }, (await invoicing.GetUserInvoicesAsync("kate")).Select(i => i.Id));
        Assert.Equal("Subscription not found", (await Assert.ThrowsAsync<InvalidOperationException>(() => invoicing.CreateInvoiceAsync(Guid.NewGuid(), 1m, DateTime.UtcNow))).Message);
        // The failed call for an unknown subscription must store nothing, so only the two earlier
        // invoices exist.
        Assert.Equal(2, host.NewDb().Invoices.Count());
    }

    [Fact]
    public async Task PayInvoice_SavesOrderIdThenMarksPaidAndActivatesSubscription()
    {
        await using var host = await TestHost.CreateAsync();
        var subscription = await host.SeedSubscriptionAsync("liam", SubscriptionStatus.PendingPayment);
        var invoicing = host.Get<IInvoicingService>();
        var invoice = await invoicing.CreateInvoiceAsync(subscription.Id, 10m, DateTime.UtcNow);

        var payment = await invoicing.InitiatePaymentAsync(invoice.Id);
        Assert.True(payment.IsSuccess);
        // The payment order id must already be saved on the invoice as soon as payment is
        // initiated, before anything marks it paid.
        Assert.Equal(payment.OrderId, (await host.NewDb().Invoices.FindAsync(invoice.Id))!.SilverDotPayOrderId);

        await invoicing.MarkAsPaidAsync(invoice.Id, "tx-1");
        var paid = await host.NewDb().Invoices.FindAsync(invoice.Id);
        Assert.Equal((InvoiceStatus.Paid, "tx-1"), (paid!.Status, paid.TransactionHash));
        Assert.NotNull(paid.PaidAt);
        Assert.Equal(SubscriptionStatus.Active, (await host.NewDb().Subscriptions.FindAsync(subscription.Id))!.Status);
        // Once paid, a second initiation returns an error result naming the status instead of
        // throwing, while MarkAsPaidAsync below throws for an unknown id.
        Assert.Equal("Cannot initiate payment for invoice with status Paid", (await invoicing.InitiatePaymentAsync(invoice.Id)).ErrorMessage);
        Assert.Equal("Invoice not found", (await invoicing.InitiatePaymentAsync(Guid.NewGuid())).ErrorMessage);
        await Assert.ThrowsAsync<InvalidOperationException>(() => invoicing.MarkAsPaidAsync(Guid.NewGuid(), "tx"));
    }

    [Fact]
    public async Task MarkAsPaid_LeavesASuspendedSubscriptionSuspended()
    {
        await using var host = await TestHost.CreateAsync();
        var subscription = await host.SeedSubscriptionAsync("mia", SubscriptionStatus.Suspended);
        var invoicing = host.Get<IInvoicingService>();
        var invoice = await invoicing.CreateInvoiceAsync(subscription.Id, 10m, DateTime.UtcNow);

        await invoicing.MarkAsPaidAsync(invoice.Id, "tx-2");

        // Payment activates only a subscription that was pending payment; a suspended one keeps
        // its status.
        Assert.Equal(SubscriptionStatus.Suspended, (await host.NewDb().Subscriptions.FindAsync(subscription.Id))!.Status);
    }
}
