namespace CalroDor.Services.Core.Enums;

/// <summary>
/// Confirmation state of a wallet transaction
/// </summary>
public enum TransactionStatus
{
    Pending,
    Confirmed
}
