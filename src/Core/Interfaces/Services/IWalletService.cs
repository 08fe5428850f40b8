using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Enums;

namespace CalroDor.Services.Core.Interfaces.Services;

/// <summary>
/// User crypto wallets held through SilverDotPay
/// </summary>
public interface IWalletService
{
    Task<IEnumerable<WalletBalance>> GetUserBalancesAsync(string userId, CancellationToken cancellationToken = default);
    Task<WalletBalance?> GetBalanceAsync(string userId, Cryptocurrency crypto, CancellationToken cancellationToken = default);
    Task<WalletBalance> GetOrCreateBalanceAsync(string userId, Cryptocurrency crypto, CancellationToken cancellationToken = default);
    Task<string> GetDepositAddressAsync(string userId, Cryptocurrency crypto, CancellationToken cancellationToken = default);
    Task<string> GenerateNewDepositAddressAsync(string userId, Cryptocurrency crypto, CancellationToken cancellationToken = default);
    Task<SendResult> SendAsync(string userId, Cryptocurrency crypto, string toAddress, decimal amount, CancellationToken cancellationToken = default);
    Task<decimal> EstimateFeeAsync(Cryptocurrency crypto, string toAddress, decimal amount, CancellationToken cancellationToken = default);
    Task<bool> ValidateAddressAsync(Cryptocurrency crypto, string address, CancellationToken cancellationToken = default);
    Task<IEnumerable<WalletTransaction>> GetTransactionsAsync(string userId, Cryptocurrency? crypto = null, int limit = 50, int offset = 0, CancellationToken cancellationToken = default);
    Task<WalletTransaction?> GetTransactionAsync(Guid transactionId, CancellationToken cancellationToken = default);
    Task SyncBalancesAsync(string userId, CancellationToken cancellationToken = default);
    Task SyncTransactionsAsync(string userId, CancellationToken cancellationToken = default);
    Task<Dictionary<Cryptocurrency, decimal>> GetCurrentPricesUsdAsync(CancellationToken cancellationToken = default);
}
