using CalroDor.Services.Core.Enums;

namespace CalroDor.Services.Core.Entities;

/// <summary>
/// Invoice raised to a user, usually for a subscription payment
/// </summary>
public class Invoice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? SubscriptionId { get; set; }
    public string UserId { get; set; } = "";
    public string InvoiceNumber { get; set; } = "";
    public decimal AmountGBP { get; set; }
    public InvoiceType InvoiceType { get; set; }
    public InvoiceStatus Status { get; set; }
    public DateTime DueDate { get; set; }
    public DateTime? PaidAt { get; set; }
    public string? TransactionHash { get; set; }
    public Guid? SilverDotPayOrderId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
