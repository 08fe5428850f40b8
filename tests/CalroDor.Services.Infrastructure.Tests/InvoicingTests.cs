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

        var saved = await host.Get<IInvoicingService>().GetInvoiceAsync(first.Id);
        Assert.Matches($@"^INV-{DateTime.UtcNow:yyyyMMdd}-\d{{4}}$", saved!.InvoiceNumber);
        Assert.Equal(("kate", 10m, InvoiceStatus.Unpaid, InvoiceType.SubscriptionPayment), (saved.UserId, saved.AmountGBP, saved.Status, saved.InvoiceType));
        Assert.Equal(new[] { second.Id, first.Id }, (await invoicing.GetUserInvoicesAsync("kate")).Select(i => i.Id));
    }

    [Fact]
    public async Task CreateInvoice_ThrowsForUnknownSubscription()
    {
        await using var host = await TestHost.CreateAsync();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<IInvoicingService>().CreateInvoiceAsync(Guid.NewGuid(), 10m, DateTime.UtcNow));

        Assert.Equal("Subscription not found", error.Message);
        Assert.Empty(host.NewDb().Invoices);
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
        Assert.Equal(payment.OrderId, (await host.NewDb().Invoices.FindAsync(invoice.Id))!.SilverDotPayOrderId);

        await invoicing.MarkAsPaidAsync(invoice.Id, "tx-1");
        var paid = await host.NewDb().Invoices.FindAsync(invoice.Id);
        Assert.Equal((InvoiceStatus.Paid, "tx-1"), (paid!.Status, paid.TransactionHash));
        Assert.NotNull(paid.PaidAt);
        Assert.Equal(SubscriptionStatus.Active, (await host.NewDb().Subscriptions.FindAsync(subscription.Id))!.Status);
        Assert.Equal("Cannot initiate payment for invoice with status Paid", (await invoicing.InitiatePaymentAsync(invoice.Id)).ErrorMessage);
    }

    [Fact]
    public async Task PayInvoice_RefusesUnknownInvoice()
    {
        await using var host = await TestHost.CreateAsync();
        var invoicing = host.Get<IInvoicingService>();

        Assert.Equal("Invoice not found", (await invoicing.InitiatePaymentAsync(Guid.NewGuid())).ErrorMessage);
        await Assert.ThrowsAsync<InvalidOperationException>(() => invoicing.MarkAsPaidAsync(Guid.NewGuid(), "tx"));
    }

    [Theory]
    [InlineData(SubscriptionStatus.Suspended)]
    [InlineData(SubscriptionStatus.Cancelled)]
    public async Task MarkAsPaid_LeavesSubscriptionsNotPendingPayment(SubscriptionStatus status)
    {
        await using var host = await TestHost.CreateAsync();
        var subscription = await host.SeedSubscriptionAsync("mia", status);
        var invoicing = host.Get<IInvoicingService>();
        var invoice = await invoicing.CreateInvoiceAsync(subscription.Id, 10m, DateTime.UtcNow);

        await invoicing.MarkAsPaidAsync(invoice.Id, "tx-2");

        Assert.Equal(status, (await host.NewDb().Subscriptions.FindAsync(subscription.Id))!.Status);
    }
}
