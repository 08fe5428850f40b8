namespace CalroDor.Services.Core.Enums;

/// <summary>
/// How often a subscription is billed
/// </summary>
public enum BillingCycle
{
    OneTime,
    Monthly,
    Annual
}
