using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Enums;
using CalroDor.Services.Core.Interfaces.Services;
using CalroDor.Services.Infrastructure.Data;

namespace CalroDor.Services.Infrastructure.Services;

/// <summary>
/// Wallet service that integrates with SilverDotPay platform
/// </summary>
public class WalletService : IWalletService
{
    private readonly ServicesDbContext _dbContext;
    private readonly HttpClient _httpClient;
    private readonly ILogger<WalletService> _logger;
    private readonly string _silverDotPayApiUrl;
    private readonly string _silverDotPayApiKey;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public WalletService(
        ServicesDbContext dbContext,
        HttpClient httpClient,
        IConfiguration configuration,
        ILogger<WalletService> logger)
    {
        _dbContext = dbContext;
        _httpClient = httpClient;
        _logger = logger;
        _silverDotPayApiUrl = configuration["SilverDotPay:ApiUrl"] ?? "https://payments.example/api";
        _silverDotPayApiKey = configuration["SilverDotPay:ApiKey"] ?? "";

        _httpClient.BaseAddress = new Uri(_silverDotPayApiUrl.TrimEnd('/') + "/");
        if (!string.IsNullOrEmpty(_silverDotPayApiKey))
        {
            _httpClient.DefaultRequestHeaders.Add("X-API-Key", _silverDotPayApiKey);
        }
    }

    /// <summary>
    /// Gets all wallet balances for a user
    /// </summary>
    public async Task<IEnumerable<WalletBalance>> GetUserBalancesAsync(
        string userId,
        CancellationToken cancellationToken = default)
    {
        var balances = await _dbContext.WalletBalances
            .Where(b => b.UserId == userId)
            .ToListAsync(cancellationToken);

        // Ensure all cryptocurrencies are represented
        var allCryptos = Enum.GetValues<Cryptocurrency>();
        foreach (var crypto in allCryptos)
        {
            if (!balances.Any(b => b.Cryptocurrency == crypto))
            {
                var newBalance = new WalletBalance
                {
                    UserId = userId,
                    Cryptocurrency = crypto,
                    BalanceSatoshi = 0
                };
                _dbContext.WalletBalances.Add(newBalance);
                balances.Add(newBalance);
            }
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
        return balances;
    }

    /// <summary>
    /// Gets a specific wallet balance
    /// </summary>
    public async Task<WalletBalance?> GetBalanceAsync(
        string userId,
        Cryptocurrency crypto,
        CancellationToken cancellationToken = default)
    {
        return await _dbContext.WalletBalances
            .FirstOrDefaultAsync(b => b.UserId == userId && b.Cryptocurrency == crypto, cancellationToken);
    }

    /// <summary>
    /// Gets or creates a wallet balance entry
    /// </summary>
    public async Task<WalletBalance> GetOrCreateBalanceAsync(
        string userId,
        Cryptocurrency crypto,
        CancellationToken cancellationToken = default)
    {
        var balance = await GetBalanceAsync(userId, crypto, cancellationToken);
        if (balance == null)
        {
            balance = new WalletBalance
            {
                UserId = userId,
                Cryptocurrency = crypto,
                BalanceSatoshi = 0
            };
            _dbContext.WalletBalances.Add(balance);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        return balance;
    }

    /// <summary>
    /// Gets or generates a receive address for the user
    /// </summary>
    public async Task<string> GetDepositAddressAsync(
        string userId,
        Cryptocurrency crypto,
        CancellationToken cancellationToken = default)
    {
        var balance = await GetOrCreateBalanceAsync(userId, crypto, cancellationToken);

        if (!string.IsNullOrEmpty(balance.ReceiveAddress))
        {
            return balance.ReceiveAddress;
        }

        return await GenerateNewDepositAddressAsync(userId, crypto, cancellationToken);
    }

    /// <summary>
    /// Generates a new deposit address via SilverDotPay API
    /// </summary>
    public async Task<string> GenerateNewDepositAddressAsync(
        string userId,
        Cryptocurrency crypto,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Generating deposit address for user {UserId}, crypto {Crypto}", userId, crypto);

        try
        {
            var request = new
            {
                userId = userId,
                cryptocurrency = crypto.ToString(),
                label = $"Wallet-{userId}-{crypto}"
            };

            var response = await _httpClient.PostAsJsonAsync("wallet/addresses", request, JsonOptions, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<GenerateAddressResponse>(JsonOptions, cancellationToken);
                if (result != null && !string.IsNullOrEmpty(result.Address))
                {
                    var balance = await GetOrCreateBalanceAsync(userId, crypto, cancellationToken);
                    balance.ReceiveAddress = result.Address;
                    balance.DerivationPath = result.DerivationPath;
                    await _dbContext.SaveChangesAsync(cancellationToken);

                    _logger.LogInformation("Generated address {Address} for user {UserId}", result.Address, userId);
                    return result.Address;
                }
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning("SilverDotPay address generation failed: {Error}", error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate deposit address from SilverDotPay");
        }

        // No address that coins could be lost to: only SilverDotPay's is stored and shown
        throw new InvalidOperationException($"SilverDotPay did not provide a {crypto} deposit address");
    }

    /// <summary>
    /// Sends cryptocurrency via SilverDotPay
    /// </summary>
    public async Task<SendResult> SendAsync(
        string userId,
        Cryptocurrency crypto,
        string toAddress,
        decimal amount,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Sending {Amount} {Crypto} from {UserId} to {Address}", amount, crypto, userId, toAddress);

        // Validate destination address
        if (!await ValidateAddressAsync(crypto, toAddress, cancellationToken))
        {
            return new SendResult
            {
                IsSuccess = false,
                ErrorMessage = "Invalid destination address"
            };
        }

        // Check user has sufficient balance
        var balance = await GetBalanceAsync(userId, crypto, cancellationToken);
        if (balance == null)
        {
            return new SendResult { IsSuccess = false, ErrorMessage = "Wallet not found" };
        }

        long amountSatoshi;
        try
        {
            amountSatoshi = ToSatoshi(amount, crypto);
        }
        catch (OverflowException)
        {
            // More than a balance can hold
            return new SendResult { IsSuccess = false, ErrorMessage = "Insufficient balance" };
        }
        if (balance.BalanceSatoshi < amountSatoshi)
        {
            return new SendResult { IsSuccess = false, ErrorMessage = "Insufficient balance" };
        }

        try
        {
            var request = new
            {
                userId = userId,
                cryptocurrency = crypto.ToString(),
                toAddress = toAddress,
                amountSatoshi = amountSatoshi
            };

            var response = await _httpClient.PostAsJsonAsync("wallet/send", request, JsonOptions, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<SendTransactionResponse>(JsonOptions, cancellationToken);
                if (result != null && result.Success)
                {
                    // Record transaction
                    var transaction = new WalletTransaction
                    {
                        UserId = userId,
                        Cryptocurrency = crypto,
                        TransactionType = TransactionType.Send,
                        AmountSatoshi = -amountSatoshi,
                        ToAddress = toAddress,
                        TransactionHash = result.TransactionHash,
                        Status = TransactionStatus.Pending
                    };
                    _dbContext.WalletTransactions.Add(transaction);

                    // Update local balance cache
                    balance.BalanceSatoshi -= amountSatoshi;
                    try
                    {
                        await _dbContext.SaveChangesAsync(cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // The coins are sent: report it, and leave the record and balance to the next sync
                        _logger.LogError(ex, "Sent tx {TxHash} but failed to record it locally", result.TransactionHash);
                    }

                    _logger.LogInformation("Sent {Amount} {Crypto} tx {TxHash}", amount, crypto, result.TransactionHash);

                    return new SendResult
                    {
                        IsSuccess = true,
                        TransactionHash = result.TransactionHash,
                        TransactionId = transaction.Id,
                        FeePaid = result.FeePaid
                    };
                }
                else
                {
                    return new SendResult
                    {
                        IsSuccess = false,
                        ErrorMessage = result?.ErrorMessage ?? "Transaction failed"
                    };
                }
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                return new SendResult { IsSuccess = false, ErrorMessage = $"API error: {error}" };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send transaction");
            return new SendResult { IsSuccess = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Estimates network fee
    /// </summary>
    public async Task<decimal> EstimateFeeAsync(
        Cryptocurrency crypto,
        string toAddress,
        decimal amount,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new
            {
                cryptocurrency = crypto.ToString(),
                toAddress = toAddress,
                amountSatoshi = ToSatoshi(amount, crypto)
            };

            var response = await _httpClient.PostAsJsonAsync("wallet/estimate-fee", request, JsonOptions, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<EstimateFeeResponse>(JsonOptions, cancellationToken);
                if (result != null)
                {
                    return FromSatoshi(result.FeeSatoshi, crypto);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to estimate fee, using default");
        }

        // Default/fallback fees
        return crypto switch
        {
            Cryptocurrency.Bitcoin => 0.0001m,
            Cryptocurrency.Ethereum => 0.0005m,
            Cryptocurrency.Litecoin => 0.001m,
            Cryptocurrency.BitcoinCash => 0.0001m,
            _ => 0.001m
        };
    }

    /// <summary>
    /// Validates a destination address
    /// </summary>
    public async Task<bool> ValidateAddressAsync(
        Cryptocurrency crypto,
        string address,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(address))
            return false;

        return crypto switch
        {
            Cryptocurrency.Bitcoin => address.StartsWith("bc1") || address.StartsWith("1") || address.StartsWith("3"),
            Cryptocurrency.Ethereum => address.StartsWith("0x") && address.Length == 42,
            Cryptocurrency.Litecoin => address.StartsWith("ltc1") || address.StartsWith("L") || address.StartsWith("M"),
            Cryptocurrency.BitcoinCash => address.StartsWith("bitcoincash:") || address.StartsWith("q"),
            _ => false
        };
    }

    /// <summary>
    /// Gets wallet transaction history
    /// </summary>
    public async Task<IEnumerable<WalletTransaction>> GetTransactionsAsync(
        string userId,
        Cryptocurrency? crypto = null,
        int limit = 50,
        int offset = 0,
        CancellationToken cancellationToken = default)
    {
        var query = _dbContext.WalletTransactions
            .Where(t => t.UserId == userId);

        if (crypto.HasValue)
        {
            query = query.Where(t => t.Cryptocurrency == crypto.Value);
        }

        return await query
            .OrderByDescending(t => t.CreatedAt)
            .Skip(offset)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Gets a specific transaction
    /// </summary>
    public async Task<WalletTransaction?> GetTransactionAsync(
        Guid transactionId,
        CancellationToken cancellationToken = default)
    {
        return await _dbContext.WalletTransactions
            .FirstOrDefaultAsync(t => t.Id == transactionId, cancellationToken);
    }

    /// <summary>
    /// Syncs wallet balances from SilverDotPay
    /// </summary>
    public async Task SyncBalancesAsync(string userId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Syncing balances for user {UserId}", userId);

        try
        {
            var response = await _httpClient.GetAsync($"wallet/balances/{userId}", cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var balances = await response.Content.ReadFromJsonAsync<List<BalanceSyncResponse>>(JsonOptions, cancellationToken);
                if (balances != null)
                {
                    foreach (var sync in balances)
                    {
                        if (Enum.TryParse<Cryptocurrency>(sync.Cryptocurrency, out var crypto))
                        {
                            var balance = await GetOrCreateBalanceAsync(userId, crypto, cancellationToken);
                            balance.BalanceSatoshi = sync.BalanceSatoshi;
                            balance.BalanceUSD = sync.BalanceUsd;
                            balance.LastSyncedAt = DateTime.UtcNow;
                        }
                    }
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    _logger.LogInformation("Synced {Count} balances for user {UserId}", balances.Count, userId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to sync balances from SilverDotPay");
        }
    }

    /// <summary>
    /// Syncs transaction history from SilverDotPay
    /// </summary>
    public async Task SyncTransactionsAsync(string userId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Syncing transactions for user {UserId}", userId);

        try
        {
            var response = await _httpClient.GetAsync($"wallet/transactions/{userId}?limit=100", cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var transactions = await response.Content.ReadFromJsonAsync<List<TransactionSyncResponse>>(JsonOptions, cancellationToken);
                if (transactions != null)
                {
                    foreach (var tx in transactions)
                    {
                        var existing = await _dbContext.WalletTransactions
                            .FirstOrDefaultAsync(t => t.TransactionHash == tx.TransactionHash, cancellationToken);

                        if (existing == null && Enum.TryParse<Cryptocurrency>(tx.Cryptocurrency, out var crypto) &&
                            Enum.TryParse<TransactionType>(tx.TransactionType, out var transactionType) &&
                            Enum.TryParse<TransactionStatus>(tx.Status, out var status))
                        {
                            var newTx = new WalletTransaction
                            {
                                UserId = userId,
                                Cryptocurrency = crypto,
                                TransactionType = transactionType,
                                AmountSatoshi = tx.AmountSatoshi,
                                TransactionHash = tx.TransactionHash,
                                FromAddress = tx.FromAddress,
                                ToAddress = tx.ToAddress,
                                Status = status,
                                Confirmations = tx.Confirmations,
                                CreatedAt = tx.CreatedAt
                            };
                            _dbContext.WalletTransactions.Add(newTx);

                            // Update balance for received transactions
                            if (newTx.TransactionType == TransactionType.Receive && newTx.Status == TransactionStatus.Confirmed)
                            {
                                var balance = await GetOrCreateBalanceAsync(userId, crypto, cancellationToken);
                                balance.BalanceSatoshi += newTx.AmountSatoshi;
                            }
                        }
                        else if (existing != null && Enum.TryParse<TransactionStatus>(tx.Status, out var newStatus))
                        {
                            // A receipt confirmed since the last sync is credited now
                            if (existing.TransactionType == TransactionType.Receive &&
                                existing.Status != TransactionStatus.Confirmed && newStatus == TransactionStatus.Confirmed)
                            {
                                var balance = await GetOrCreateBalanceAsync(userId, existing.Cryptocurrency, cancellationToken);
                                balance.BalanceSatoshi += existing.AmountSatoshi;
                            }
                            existing.Status = newStatus;
                            existing.Confirmations = tx.Confirmations;
                        }
                    }
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    _logger.LogInformation("Synced {Count} transactions for user {UserId}", transactions.Count, userId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to sync transactions from SilverDotPay");
        }
    }

    /// <summary>
    /// Gets current cryptocurrency prices in USD
    /// </summary>
    public async Task<Dictionary<Cryptocurrency, decimal>> GetCurrentPricesUsdAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _httpClient.GetAsync("prices", cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var prices = await response.Content.ReadFromJsonAsync<Dictionary<string, decimal>>(JsonOptions, cancellationToken);
                if (prices != null)
                {
                    return prices
                        .Where(p => Enum.TryParse<Cryptocurrency>(p.Key, out _))
                        .ToDictionary(p => Enum.Parse<Cryptocurrency>(p.Key), p => p.Value);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch prices, using fallback values");
        }

        // Fallback prices
        return new Dictionary<Cryptocurrency, decimal>
        {
            { Cryptocurrency.Bitcoin, 95000m },
            { Cryptocurrency.Ethereum, 3300m },
            { Cryptocurrency.Litecoin, 120m },
            { Cryptocurrency.BitcoinCash, 450m }
        };
    }

    private static long ToSatoshi(decimal amount, Cryptocurrency crypto)
    {
        return crypto == Cryptocurrency.Ethereum
            ? (long)(amount * 1_000_000_000_000_000_000m) // Wei
            : (long)(amount * 100_000_000m); // Satoshi
    }

    private static decimal FromSatoshi(long satoshi, Cryptocurrency crypto)
    {
        return crypto == Cryptocurrency.Ethereum
            ? satoshi / 1_000_000_000_000_000_000m
            : satoshi / 100_000_000m;
    }

    private class GenerateAddressResponse
    {
        public string Address { get; set; } = "";
        public string? DerivationPath { get; set; }
    }

    private class SendTransactionResponse
    {
        public bool Success { get; set; }
        public string? TransactionHash { get; set; }
        public decimal? FeePaid { get; set; }
        public string? ErrorMessage { get; set; }
    }

    private class EstimateFeeResponse
    {
        public long FeeSatoshi { get; set; }
    }

    private class BalanceSyncResponse
    {
        public string Cryptocurrency { get; set; } = "";
        public long BalanceSatoshi { get; set; }
        public decimal? BalanceUsd { get; set; }
    }

    private class TransactionSyncResponse
    {
        public string Cryptocurrency { get; set; } = "";
        public string TransactionType { get; set; } = "";
        public long AmountSatoshi { get; set; }
        public string? TransactionHash { get; set; }
        public string? FromAddress { get; set; }
        public string? ToAddress { get; set; }
        public string Status { get; set; } = "";
        public int Confirmations { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
