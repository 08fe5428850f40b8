using CalroDor.Services.Core.Entities;

namespace CalroDor.Services.Core.Interfaces.Services;

/// <summary>
/// Invoicing and invoice payment
/// </summary>
public interface IInvoicingService
{
    Task<Invoice> CreateInvoiceAsync(Guid subscriptionId, decimal amount, DateTime dueDate, CancellationToken cancellationToken = default);
    Task<PaymentResult> InitiatePaymentAsync(Guid invoiceId, CancellationToken cancellationToken = default);
    Task MarkAsPaidAsync(Guid invoiceId, string transactionHash, CancellationToken cancellationToken = default);
    Task<IEnumerable<Invoice>> GetUserInvoicesAsync(string userId, CancellationToken cancellationToken = default);
    Task<Invoice?> GetInvoiceAsync(Guid id, CancellationToken cancellationToken = default);
}
