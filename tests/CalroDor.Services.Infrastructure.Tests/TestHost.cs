using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Enums;
using CalroDor.Services.Infrastructure;
using CalroDor.Services.Infrastructure.Data;

namespace CalroDor.Services.Infrastructure.Tests;

/// <summary>
/// The library as a caller wires it: AddInfrastructure on a new SQLite file, with the auth server
/// and SilverDotPay answered by the stand-in server, started once in this process.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    private static readonly Lazy<Task<string>> Stub = new(async () =>
    {
        var app = PlatformStub.PlatformStubApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        return app.Urls.First();
    });

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "calrodor-tests", Guid.NewGuid().ToString("N"));
    private readonly List<IServiceScope> _scopes = new();
    private ServiceProvider _provider = null!;
    private IServiceScope _scope = null!;

    public static Task<string> StubUrl => Stub.Value;

    /// <summary>
    /// Builds the services; walletApiUrl replaces the stand-in's SilverDotPay address.
    /// </summary>
    public static async Task<TestHost> CreateAsync(string? walletApiUrl = null, Action<IServiceCollection>? configure = null)
    {
        var stubUrl = await StubUrl;
        var host = new TestHost();
        Directory.CreateDirectory(host._folder);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:ServicesDb"] = $"Data Source={Path.Combine(host._folder, "services.db")};Pooling=False",
            ["AuthServer:BaseUrl"] = stubUrl,
            ["SilverDotPay:ApiUrl"] = walletApiUrl ?? $"{stubUrl}/api"
        }).Build();
        var services = new ServiceCollection().AddLogging().AddInfrastructure(configuration);
        configure?.Invoke(services);
        host._provider = services.BuildServiceProvider();
        host._scope = host._provider.CreateScope();
        host.Get<ServicesDbContext>().Database.EnsureCreated();
        return host;
    }

    /// <summary>
    /// A URL on this machine where nothing listens.
    /// </summary>
    public static string ClosedUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/api";
    }

    /// <summary>
    /// Coins reaching a user's wallet from the chain, through the stand-in's deposit route; with no
    /// confirmations they stay pending until ConfirmDepositAsync. Returns the transaction hash.
    /// </summary>
    public static async Task<string> DepositAsync(string userId, Cryptocurrency crypto, long amountSatoshi, int confirmations = 1)
    {
        using var client = new HttpClient();
        var response = await client.PostAsJsonAsync($"{await StubUrl}/api/wallet/deposit",
            new { userId, cryptocurrency = crypto.ToString(), amountSatoshi, confirmations });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["transactionHash"];
    }

    public static async Task ConfirmDepositAsync(string transactionHash)
    {
        using var client = new HttpClient();
        (await client.PostAsync($"{await StubUrl}/api/wallet/deposit/{transactionHash}/confirm", null)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Resolves from the one scope that all the library's calls of a test share.
    /// </summary>
    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// A context of its own, for seeding and for reading back what was saved.
    /// </summary>
    public ServicesDbContext NewDb()
    {
        var scope = _provider.CreateScope();
        _scopes.Add(scope);
        return scope.ServiceProvider.GetRequiredService<ServicesDbContext>();
    }

    public async Task<Service> SeedServiceAsync(string? providerType = null, ServiceType serviceType = ServiceType.BasicWebHosting, bool isFree = false, bool isActive = true)
    {
        var service = new Service
        {
            Name = "Hosting",
            IsActive = isActive,
            IsFree = isFree,
            MonthlyPriceGBP = 10m,
            AnnualPriceGBP = 100m,
            ProvisioningProviderType = providerType,
            ServiceType = serviceType,
            Category = new ServiceCategory { Name = "Web" }
        };
        var db = NewDb();
        db.Services.Add(service);
        await db.SaveChangesAsync();
        return service;
    }

    public async Task<Subscription> SeedSubscriptionAsync(string userId, SubscriptionStatus status, Action<Subscription>? change = null)
    {
        var service = await SeedServiceAsync();
        var subscription = new Subscription
        {
            UserId = userId,
            ServiceId = service.Id,
            BillingCycle = BillingCycle.Monthly,
            PriceGBP = 10m,
            Status = status,
            StartDate = DateTime.UtcNow
        };
        change?.Invoke(subscription);
        var db = NewDb();
        db.Subscriptions.Add(subscription);
        await db.SaveChangesAsync();
        return subscription;
    }

    public async ValueTask DisposeAsync()
    {
        _scopes.ForEach(s => s.Dispose());
        _scope.Dispose();
        await _provider.DisposeAsync();
        Directory.Delete(_folder, true);
    }
}
