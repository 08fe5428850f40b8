/*
 * Creates subscription invoices, attaches a payment order to an unpaid invoice, and records
 * payment, which also activates the subscription. The expected order is CreateInvoiceAsync, then
 * InitiatePaymentAsync, then MarkAsPaidAsync. Each step reloads the invoice through the repository
 * and saves it back, so the steps share state only through the stored invoice and subscription. A
 * missing record throws in the create and mark-paid steps but returns a failure result when
 * starting payment.
 */
using Microsoft.Extensions.Logging;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Enums;
using CalroDor.Services.Core.Interfaces.Repositories;
using CalroDor.Services.Core.Interfaces.Services;

namespace CalroDor.Services.Infrastructure.Services;

/// <summary>
/// Service for invoicing operations
/// </summary>
public class InvoicingService : IInvoicingService
{
    private readonly IInvoiceRepository _invoiceRepository;
    private readonly ISubscriptionRepository _subscriptionRepository;
    private readonly ILogger<InvoicingService> _logger;

    public InvoicingService(
        IInvoiceRepository invoiceRepository,
        ISubscriptionRepository subscriptionRepository,
        ILogger<InvoicingService> logger)
    {
        _invoiceRepository = invoiceRepository;
        _subscriptionRepository = subscriptionRepository;
        _logger = logger;
    }

    /// <summary>
    /// Throws InvalidOperationException when the subscription does not exist, so no invoice is
    /// stored without one. The invoice takes its UserId from the subscription rather than from the
    /// caller, always starts Unpaid with type SubscriptionPayment, and stores the amount and due
    /// date as given without checking them.
    /// </summary>
    public async Task<Invoice> CreateInvoiceAsync(Guid subscriptionId, decimal amount, DateTime dueDate, CancellationToken cancellationToken = default)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, cancellationToken);
        if (subscription == null)
        {
            throw new InvalidOperationException("Subscription not found");
        }

        // Generate unique invoice number
        var invoiceNumber = GenerateInvoiceNumber();

        var invoice = new Invoice
        {
            SubscriptionId = subscriptionId,
            UserId = subscription.UserId,
            InvoiceNumber = invoiceNumber,
            AmountGBP = amount,
            InvoiceType = InvoiceType.SubscriptionPayment,
            Status = InvoiceStatus.Unpaid,
            DueDate = dueDate
        };

        await _invoiceRepository.AddAsync(invoice, cancellationToken);

        _logger.LogInformation(
            "Created invoice {InvoiceNumber} for subscription {SubscriptionId}, amount {Amount} GBP",
            invoiceNumber, subscriptionId, amount);

        return invoice;
    }

    public async Task<PaymentResult> InitiatePaymentAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        var invoice = await _invoiceRepository.GetByIdAsync(invoiceId, cancellationToken);
        if (invoice == null)
        {
            return PaymentResult.Failure("Invoice not found");
        }

        // Only Unpaid and PaymentPending invoices can start a payment. A PaymentPending invoice
        // gets a new order id on each call, replacing the earlier one, and this method does not
        // change its status.
        if (invoice.Status != InvoiceStatus.Unpaid && invoice.Status != InvoiceStatus.PaymentPending)
        {
            return PaymentResult.Failure($"Cannot initiate payment for invoice with status {invoice.Status}");
        }

        // For now, return a placeholder success
        var orderId = Guid.NewGuid();
        invoice.SilverDotPayOrderId = orderId;
        await _invoiceRepository.UpdateAsync(invoice, cancellationToken);

        _logger.LogInformation(
            "Initiated payment for invoice {InvoiceId}, SilverDotPay order {OrderId}",
            invoiceId, orderId);

        return PaymentResult.Success("btc:placeholder-address-from-silverdotpay", orderId);
    }

    public async Task MarkAsPaidAsync(Guid invoiceId, string transactionHash, CancellationToken cancellationToken = default)
    {
        var invoice = await _invoiceRepository.GetByIdAsync(invoiceId, cancellationToken);
        if (invoice == null)
        {
            throw new InvalidOperationException("Invoice not found");
        }

        // There is no status check, so calling this on an already paid invoice replaces PaidAt and
        // the transaction hash. The invoice is saved before the subscription is touched, so a
        // failure in the subscription step leaves the invoice marked paid.
        invoice.Status = InvoiceStatus.Paid;
        invoice.PaidAt = DateTime.UtcNow;
        invoice.TransactionHash = transactionHash;

        await _invoiceRepository.UpdateAsync(invoice, cancellationToken);

        // Activate subscription if this was a payment
        if (invoice.SubscriptionId.HasValue)
        {
            var subscription = await _subscriptionRepository.GetByIdAsync(invoice.SubscriptionId.Value, cancellationToken);
            // Only a PendingPayment subscription becomes Active. Suspended, Cancelled or missing
            // subscriptions are left as they are, and the method still succeeds.
            if (subscription != null && subscription.Status == SubscriptionStatus.PendingPayment)
            {
                subscription.Status = SubscriptionStatus.Active;
                await _subscriptionRepository.UpdateAsync(subscription, cancellationToken);
            }
        }

        _logger.LogInformation(
            "Marked invoice {InvoiceId} as paid, transaction {TransactionHash}",
            invoiceId, transactionHash);
    }

    public async Task<IEnumerable<Invoice>> GetUserInvoicesAsync(string userId, CancellationToken cancellationToken = default)
    {
        return await _invoiceRepository.GetByUserIdAsync(userId, cancellationToken);
    }

    public async Task<Invoice?> GetInvoiceAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _invoiceRepository.GetByIdAsync(id, cancellationToken);
    }

    private static string GenerateInvoiceNumber()
    {
        // Yields INV-yyyyMMdd-NNNN from the UTC date, where NNNN runs from 1000 to 9998 because
        // the upper bound of Next is exclusive.
        var datePart = DateTime.UtcNow.ToString("yyyyMMdd");
        var randomPart = Random.Shared.Next(1000, 9999);
        return $"INV-{datePart}-{randomPart}";
    }
}
