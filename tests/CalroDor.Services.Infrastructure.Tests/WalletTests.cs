/*
 * Integration tests for the wallet service, each built on a fresh TestHost whose remote payment
 * endpoint can point at a stub, a failing path or a closed port. Each test takes its service and a
 * new database context from the host, and seeds chain-side funds with TestHost.DepositAsync. It
 * then asserts on the service's results and on the rows it stores. The tests cover balances,
 * deposit addresses, sends, transaction sync, prices and the fallbacks used when the remote
 * service fails.
 */
using Microsoft.EntityFrameworkCore;
using CalroDor.Services.Core.Enums;
using CalroDor.Services.Core.Interfaces.Services;

namespace CalroDor.Services.Infrastructure.Tests;

public class WalletTests
{
    /// <summary>
    /// Satoshis in one bitcoin, so amounts here are integer satoshis, e.g. OneBitcoin / 2 is
    /// 50,000,000.
    /// </summary>
    private const long OneBitcoin = 100_000_000;

    /// <summary>
    /// A fresh 32-hex-digit id per test, so no test sees another user's rows.
    /// </summary>
    private static string NewUser() => Guid.NewGuid().ToString("N");

    [Fact]
    public async Task Balances_AreOnePerCryptocurrencyAndSyncTakesSilverDotPaysFigures()
    {
        // Disposed at the end of the test, so each test gets its own host.
        await using var host = await TestHost.CreateAsync();
        var wallet = host.Get<IWalletService>();
        var user = NewUser();

        // The first read must create one balance per Cryptocurrency value, ordered here so the
        // comparison ignores row order.
        Assert.Equal(Enum.GetValues<Cryptocurrency>(), (await wallet.GetUserBalancesAsync(user)).Select(b => b.Cryptocurrency).Order());
        await wallet.GetUserBalancesAsync(user);
        var bitcoin = await wallet.GetOrCreateBalanceAsync(user, Cryptocurrency.Bitcoin);
        // A second read and a GetOrCreate for an existing currency must not add rows, so the count
        // stays one per currency.
        Assert.Equal(4, host.NewDb().WalletBalances.Count(b => b.UserId == user));

        await TestHost.DepositAsync(user, Cryptocurrency.Bitcoin, OneBitcoin / 2);
        await wallet.SyncBalancesAsync(user);

        var synced = await host.NewDb().WalletBalances.FindAsync(bitcoin.Id);
        // Sync copies the remote balance and values it at the stub price: 50,000,000 sat at 88,000
        // USD per coin gives 44,000 USD.
        Assert.Equal((OneBitcoin / 2, 44_000m), (synced!.BalanceSatoshi, synced.BalanceUSD));
        Assert.NotNull(synced.LastSyncedAt);
    }

    [Fact]
    public async Task DepositAddress_ComesFromSilverDotPayAndIsReused()
    {
        await using var host = await TestHost.CreateAsync();
        var wallet = host.Get<IWalletService>();
        var user = NewUser();

        var address = await wallet.GetDepositAddressAsync(user, Cryptocurrency.Ethereum);
        // A second request returns the stored address rather than asking for a new one.
        Assert.Equal(address, await wallet.GetDepositAddressAsync(user, Cryptocurrency.Ethereum));
        var stored = await wallet.GetBalanceAsync(user, Cryptocurrency.Ethereum);
        Assert.Equal(address, stored!.ReceiveAddress);
        Assert.NotNull(stored.DerivationPath);

        // Renewal must replace the stored address, not add a second one.
        var renewed = await wallet.GenerateNewDepositAddressAsync(user, Cryptocurrency.Ethereum);
        Assert.NotEqual(address, renewed);
        Assert.Equal(renewed, (await host.NewDb().WalletBalances.FindAsync(stored.Id))!.ReceiveAddress);
    }

    [Fact]
    public async Task Send_RecordsPendingTransactionAndLowersTheLocalBalance()
    {
        await using var host = await TestHost.CreateAsync();
        var wallet = host.Get<IWalletService>();
        var user = NewUser();
        await TestHost.DepositAsync(user, Cryptocurrency.Bitcoin, OneBitcoin);
        await wallet.SyncBalancesAsync(user);

        var fee = await wallet.EstimateFeeAsync(Cryptocurrency.Bitcoin, "bc1qdest", 0.1m);
        var sent = await wallet.SendAsync(user, Cryptocurrency.Bitcoin, "bc1qdest", 0.1m);

        Assert.True(sent.IsSuccess, sent.ErrorMessage);
        // The estimate for the same inputs must match the fee the send reports.
        Assert.Equal(0.00011m, fee);
        Assert.Equal(fee, sent.FeePaid);
        var transaction = await host.Get<IWalletService>().GetTransactionAsync(sent.TransactionId!.Value);
        Assert.Equal((TransactionType.Send, TransactionStatus.Pending, -OneBitcoin / 10, sent.TransactionHash), (transaction!.TransactionType, transaction.Status, transaction.AmountSatoshi, transaction.TransactionHash));
        // 100,000,000 minus 0.1 BTC (10,000,000) leaves 90,000,000, so only the amount, not the
        // fee, comes off the local balance.
        Assert.Equal(OneBitcoin * 9 / 10, host.NewDb().WalletBalances.Single(b => b.UserId == user).BalanceSatoshi);
    }

    [Fact]
    public async Task Send_IsReportedSentWhenOnlyTheLocalRecordFails()
    {
        await using var host = await TestHost.CreateAsync();
        var wallet = host.Get<IWalletService>();
        var user = NewUser();
        await TestHost.DepositAsync(user, Cryptocurrency.Bitcoin, OneBitcoin);
        await wallet.SyncBalancesAsync(user);
        // Removing the table makes the local record fail after the remote send has gone through.
        await host.NewDb().Database.ExecuteSqlRawAsync("DROP TABLE WalletTransactions");

        var sent = await wallet.SendAsync(user, Cryptocurrency.Bitcoin, "bc1qdest", 0.1m);

        // The send counts as done once the remote side accepted it, even with no local row.
        Assert.True(sent.IsSuccess, sent.ErrorMessage);
        Assert.NotNull(sent.TransactionHash);
    }

    [Fact]
    public async Task Send_RefusesBadAddressMissingWalletAndShortBalance()
    {
        await using var host = await TestHost.CreateAsync();
        var wallet = host.Get<IWalletService>();
        var user = NewUser();

        // Address format is checked before the wallet lookup: no Ethereum wallet exists yet, yet
        // the error is about the address.
        Assert.Equal("Invalid destination address", (await wallet.SendAsync(user, Cryptocurrency.Ethereum, "0x123", 1m)).ErrorMessage);
        Assert.Equal("Wallet not found", (await wallet.SendAsync(user, Cryptocurrency.Bitcoin, "bc1qdest", 1m)).ErrorMessage);
        await wallet.GetOrCreateBalanceAsync(user, Cryptocurrency.Bitcoin);
        // A wallet with zero balance is refused before any fee is considered.
        Assert.Equal("Insufficient balance", (await wallet.SendAsync(user, Cryptocurrency.Bitcoin, "bc1qdest", 1m)).ErrorMessage);
        await wallet.GetOrCreateBalanceAsync(user, Cryptocurrency.Ethereum);
        Assert.Equal("Insufficient balance", (await wallet.SendAsync(user, Cryptocurrency.Ethereum, "0x" + new string('a', 40), 10m)).ErrorMessage);
        await TestHost.DepositAsync(user, Cryptocurrency.Bitcoin, OneBitcoin);
        await wallet.SyncBalancesAsync(user);
        // With exactly 1 BTC held, sending 1 BTC leaves nothing for the fee, which has its own
        // message.
        Assert.Equal("Insufficient funds for amount and fee", (await wallet.SendAsync(user, Cryptocurrency.Bitcoin, "bc1qdest", 1m)).ErrorMessage);
        // None of the refused sends may leave a transaction row.
        Assert.Empty(host.NewDb().WalletTransactions);
    }

    [Fact]
    public async Task SyncTransactions_AddsNewCreditsReceiptsAndUpdatesKnownOnes()
    {
        await using var host = await TestHost.CreateAsync();
        var wallet = host.Get<IWalletService>();
        var user = NewUser();
        // The user gets a Bitcoin address before funds arrive.
        await wallet.GetDepositAddressAsync(user, Cryptocurrency.Bitcoin);
        await TestHost.DepositAsync(user, Cryptocurrency.Bitcoin, OneBitcoin * 2);
        // No confirmations, so the first sync stores this deposit as not yet confirmed.
        var litecoin = await TestHost.DepositAsync(user, Cryptocurrency.Litecoin, OneBitcoin, confirmations: 0);

        await wallet.SyncTransactionsAsync(user);
        await TestHost.ConfirmDepositAsync(litecoin);
        var sent = await wallet.SendAsync(user, Cryptocurrency.Bitcoin, "bc1qdest", 0.5m);
        // The second sync must update the known Litecoin deposit and the pending send instead of
        // adding copies.
        await wallet.SyncTransactionsAsync(user);

        var bitcoin = (await wallet.GetTransactionsAsync(user, Cryptocurrency.Bitcoin)).ToList();
        // Newest first: the send made after the receive is listed first.
        Assert.Equal(new[] { TransactionType.Send, TransactionType.Receive }, bitcoin.Select(t => t.TransactionType));
        Assert.All(bitcoin, t => Assert.Equal(TransactionStatus.Confirmed, t.Status));
        Assert.Equal(sent.TransactionId, bitcoin[0].Id);
        // 2 BTC received minus 0.5 BTC sent is 150,000,000 sat.
        Assert.Equal(OneBitcoin * 3 / 2, (await wallet.GetBalanceAsync(user, Cryptocurrency.Bitcoin))!.BalanceSatoshi);
        Assert.Equal(OneBitcoin, (await wallet.GetBalanceAsync(user, Cryptocurrency.Litecoin))!.BalanceSatoshi);
        // Two Bitcoin rows plus one Litecoin row give 3, so neither sync duplicated anything.
        Assert.Equal(3, (await wallet.GetTransactionsAsync(user)).Count());
        Assert.Equal(bitcoin[1].Id, Assert.Single(await wallet.GetTransactionsAsync(user, Cryptocurrency.Bitcoin, limit: 1, offset: 1)).Id);
    }

    [Fact]
    public async Task Prices_ComeFromSilverDotPay()
    {
        await using var host = await TestHost.CreateAsync();

        var prices = await host.Get<IWalletService>().GetCurrentPricesUsdAsync();

        Assert.Equal((88_000m, 3_100m, 95m, 410m), (prices[Cryptocurrency.Bitcoin], prices[Cryptocurrency.Ethereum], prices[Cryptocurrency.Litecoin], prices[Cryptocurrency.BitcoinCash]));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SilverDotPayFailures_GiveNoAddressAndFallBackToDefaultFeeAndPrices(bool serverAnswersWithError)
    {
        // true points at a path the stub answers with an error; false points at an address where
        // nothing listens.
        await using var host = await TestHost.CreateAsync(serverAnswersWithError ? $"{await TestHost.StubUrl}/missing" : TestHost.ClosedUrl());
        var wallet = host.Get<IWalletService>();
        var user = NewUser();

        await Assert.ThrowsAsync<InvalidOperationException>(() => wallet.GetDepositAddressAsync(user, Cryptocurrency.Litecoin));
        // The failed lookup still leaves a balance row, with no address stored.
        Assert.Null((await wallet.GetBalanceAsync(user, Cryptocurrency.Litecoin))!.ReceiveAddress);
        // These figures differ from the stub's, so they can only come from the fallback.
        Assert.Equal(0.001m, await wallet.EstimateFeeAsync(Cryptocurrency.Litecoin, "ltc1qdest", 1m));
        Assert.Equal(95_000m, (await wallet.GetCurrentPricesUsdAsync())[Cryptocurrency.Bitcoin]);
    }
}
