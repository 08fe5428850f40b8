namespace CalroDor.Services.Core.Enums;

/// <summary>
/// Payment state of an invoice
/// </summary>
public enum InvoiceStatus
{
    Unpaid,
    PaymentPending,
    Paid
}
