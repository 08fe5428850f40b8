namespace CalroDor.Services.Core.Enums;

/// <summary>
/// What an invoice is raised for
/// </summary>
public enum InvoiceType
{
    SubscriptionPayment
}
