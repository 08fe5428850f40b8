// Stand-in for the SilverDotPay wallet API, written from WalletService's calls alone: an
// in-memory ledger per user and cryptocurrency, with no chain behind it. A send is confirmed at
// once, and coins arrive only through the deposit route: confirmed, or pending until its confirm
// route is called. Pending coins are not in the balance.
using System.Security.Cryptography;

namespace PlatformStub;

public static class SilverDotPayApi
{
    public record AddressRequest(string UserId, string Cryptocurrency);
    public record FeeRequest(string Cryptocurrency, long AmountSatoshi);
    public record SendRequest(string UserId, string Cryptocurrency, string ToAddress, long AmountSatoshi);
    public record DepositRequest(string UserId, string Cryptocurrency, long AmountSatoshi, int Confirmations = 1);

    private record LedgerEntry(
        string UserId, string Cryptocurrency, string TransactionType, long AmountSatoshi, string TransactionHash,
        string? FromAddress, string? ToAddress, string Status, int Confirmations, DateTime CreatedAt);

    public static void MapSilverDotPayApi(this WebApplication app)
    {
        var gate = new object();
        var ledger = new List<LedgerEntry>();
        var addresses = new Dictionary<(string UserId, string Cryptocurrency), string>();
        var issued = 0;
        var prices = app.Configuration.GetSection("Prices").Get<Dictionary<string, decimal>>() ?? new();

        long Balance(string userId, string crypto) =>
            ledger.Where(e => e.UserId == userId && e.Cryptocurrency == crypto && e.Status == "Confirmed").Sum(e => e.AmountSatoshi);

        app.MapPost("/api/wallet/addresses", (AddressRequest request) =>
        {
            var address = NewAddress(request.Cryptocurrency);
            lock (gate)
            {
                addresses[(request.UserId, request.Cryptocurrency)] = address;
                return Results.Ok(new { address, derivationPath = $"m/84'/0'/0'/0/{++issued}" });
            }
        });

        app.MapPost("/api/wallet/estimate-fee", (FeeRequest request) =>
            Results.Ok(new { feeSatoshi = Fee(request.AmountSatoshi) }));

        app.MapPost("/api/wallet/send", (SendRequest request) =>
        {
            var fee = Fee(request.AmountSatoshi);
            lock (gate)
            {
                if (Balance(request.UserId, request.Cryptocurrency) < request.AmountSatoshi + fee)
                {
                    return Results.Ok(new { success = false, errorMessage = "Insufficient funds for amount and fee" });
                }

                addresses.TryGetValue((request.UserId, request.Cryptocurrency), out var from);
                var hash = RandomNumberGenerator.GetHexString(64, true);
                ledger.Add(new LedgerEntry(request.UserId, request.Cryptocurrency, "Send", -(request.AmountSatoshi + fee),
                    hash, from, request.ToAddress, "Confirmed", 1, DateTime.UtcNow));
                return Results.Ok(new { success = true, transactionHash = hash, feePaid = fee / Unit(request.Cryptocurrency) });
            }
        });

        app.MapPost("/api/wallet/deposit", (DepositRequest request) =>
        {
            lock (gate)
            {
                addresses.TryGetValue((request.UserId, request.Cryptocurrency), out var to);
                var entry = new LedgerEntry(request.UserId, request.Cryptocurrency, "Receive", request.AmountSatoshi,
                    RandomNumberGenerator.GetHexString(64, true), null, to,
                    request.Confirmations > 0 ? "Confirmed" : "Pending", request.Confirmations, DateTime.UtcNow);
                ledger.Add(entry);
                return Results.Ok(new { transactionHash = entry.TransactionHash });
            }
        });

        app.MapPost("/api/wallet/deposit/{transactionHash}/confirm", (string transactionHash) =>
        {
            lock (gate)
            {
                var index = ledger.FindIndex(e => e.TransactionHash == transactionHash);
                if (index < 0)
                {
                    return Results.NotFound();
                }

                ledger[index] = ledger[index] with { Status = "Confirmed", Confirmations = ledger[index].Confirmations + 1 };
                return Results.Ok();
            }
        });

        app.MapGet("/api/wallet/balances/{userId}", (string userId) =>
        {
            lock (gate)
            {
                return Results.Ok(ledger.Where(e => e.UserId == userId).Select(e => e.Cryptocurrency).Distinct()
                    .Select(crypto => new
                    {
                        cryptocurrency = crypto,
                        balanceSatoshi = Balance(userId, crypto),
                        balanceUsd = Balance(userId, crypto) / Unit(crypto) * prices.GetValueOrDefault(crypto)
                    }).ToList());
            }
        });

        app.MapGet("/api/wallet/transactions/{userId}", (string userId, int? limit) =>
        {
            lock (gate)
            {
                return Results.Ok(ledger.Where(e => e.UserId == userId).OrderByDescending(e => e.CreatedAt)
                    .Take(limit ?? 100).ToList());
            }
        });

        app.MapGet("/api/prices", () => Results.Ok(prices));
    }

    private static long Fee(long amountSatoshi) => 1_000 + amountSatoshi / 1_000;

    private static decimal Unit(string crypto) => crypto == "Ethereum" ? 1_000_000_000_000_000_000m : 100_000_000m;

    private static string NewAddress(string crypto) => crypto switch
    {
        "Ethereum" => "0x" + RandomNumberGenerator.GetHexString(40, true),
        "Litecoin" => "ltc1q" + RandomNumberGenerator.GetHexString(38, true),
        "BitcoinCash" => "bitcoincash:q" + RandomNumberGenerator.GetHexString(41, true),
        _ => "bc1q" + RandomNumberGenerator.GetHexString(38, true)
    };
}
