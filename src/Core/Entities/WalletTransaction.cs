using CalroDor.Services.Core.Enums;

namespace CalroDor.Services.Core.Entities;

/// <summary>
/// A send or receive in a user's wallet
/// </summary>
public class WalletTransaction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string UserId { get; set; } = "";
    public Cryptocurrency Cryptocurrency { get; set; }
    public TransactionType TransactionType { get; set; }
    public long AmountSatoshi { get; set; }
    public string? FromAddress { get; set; }
    public string? ToAddress { get; set; }
    public string? TransactionHash { get; set; }
    public TransactionStatus Status { get; set; }
    public int Confirmations { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
