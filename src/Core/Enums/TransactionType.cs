namespace CalroDor.Services.Core.Enums;

/// <summary>
/// Direction of a wallet transaction
/// </summary>
public enum TransactionType
{
    Send,
    Receive
}
