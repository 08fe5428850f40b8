using CalroDor.Services.Core.Enums;

namespace CalroDor.Services.Core.Entities;

/// <summary>
/// Local cache of a user's balance and receive address for one cryptocurrency
/// </summary>
public class WalletBalance
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string UserId { get; set; } = "";
    public Cryptocurrency Cryptocurrency { get; set; }
    public long BalanceSatoshi { get; set; }
    public decimal? BalanceUSD { get; set; }
    public string? ReceiveAddress { get; set; }
    public string? DerivationPath { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
