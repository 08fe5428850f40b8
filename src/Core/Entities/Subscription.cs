using CalroDor.Services.Core.Enums;

namespace CalroDor.Services.Core.Entities;

/// <summary>
/// A user's subscription to a catalogue service
/// </summary>
public class Subscription
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string UserId { get; set; } = "";
    public Guid ServiceId { get; set; }
    public Service Service { get; set; } = null!;
    public BillingCycle BillingCycle { get; set; }
    public decimal PriceGBP { get; set; }
    public SubscriptionStatus Status { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? NextBillingDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? GracePeriodEndsAt { get; set; }
    public bool AutoRenew { get; set; }
    public string? TenantHostname { get; set; }
    public List<Invoice> Invoices { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
}
