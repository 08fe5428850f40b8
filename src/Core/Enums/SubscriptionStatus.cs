namespace CalroDor.Services.Core.Enums;

/// <summary>
/// Lifecycle state of a subscription
/// </summary>
public enum SubscriptionStatus
{
    Active,
    PendingPayment,
    Suspended,
    Cancelled
}
