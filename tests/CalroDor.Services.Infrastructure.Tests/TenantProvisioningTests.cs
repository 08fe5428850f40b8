/*
 * Runs the BasicTenant provider against the tenant API at the auth server address TestHost
 * configures, both end to end from a new subscription to a completed task and through direct
 * calls. Each test takes a fresh random subdomain, since that server lives for the whole test
 * process and refuses any subdomain it has already issued.
 */
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Enums;
using CalroDor.Services.Core.Interfaces.Provisioning;
using CalroDor.Services.Core.Interfaces.Services;

namespace CalroDor.Services.Infrastructure.Tests;

public class TenantProvisioningTests
{
    private static string NewSubdomain() => "site" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Picks the provider out of every registered IProvisioningProvider by its type string.
    /// </summary>
    private static IProvisioningProvider BasicTenant(TestHost host) =>
        host.Get<IEnumerable<IProvisioningProvider>>().Single(p => p.ProviderType == "BasicTenant");

    [Fact]
    public async Task SubscribingToHosting_CreatesTheTenantOnTheAuthServer()
    {
        await using var host = await TestHost.CreateAsync();
        var service = await host.SeedServiceAsync();
        var subdomain = NewSubdomain();
        var created = await host.Get<ISubscriptionService>().CreateSubscriptionAsync("tara", service.Id, "Monthly", subdomain);
        var provisioning = host.Get<IProvisioningService>();
        var task = (await provisioning.GetPendingTasksAsync()).Single();

        // The config queued at subscription time must pass the provider's own validation.
        Assert.True(await BasicTenant(host).ValidateConfigurationAsync(task.ProviderConfigJson));
        await provisioning.ProcessTaskAsync(task);

        var done = Assert.Single(await provisioning.GetSubscriptionTasksAsync(created.Subscription!.Id));
        Assert.Equal(ProvisioningTaskStatus.Completed, done.Status);
        // The result JSON uses PascalCase Hostname, unlike the camelCase task config.
        Assert.Contains($"\"Hostname\":\"{subdomain}.platform.example\"", done.ResultDataJson);
    }

    [Fact]
    public async Task ExecuteAsync_RecoversMissingConfigFromTheSubscription()
    {
        await using var host = await TestHost.CreateAsync();
        var subdomain = NewSubdomain();
        var subscription = await host.SeedSubscriptionAsync("uma", SubscriptionStatus.PendingPayment, s => s.TenantHostname = $"{subdomain}.hosting.example");

        // With an empty config the provider takes the subdomain from the subscription's
        // TenantHostname.
        var result = await BasicTenant(host).ExecuteAsync(new ProvisioningTask { SubscriptionId = subscription.Id, ProviderConfigJson = "{}" });

        Assert.True(result.IsSuccess);
        Assert.Contains($"{subdomain}.platform.example", result.ResultDataJson);
    }

    [Fact]
    public async Task BasicTenant_FailsOnTakenSubdomainAndRefusesConfigWithoutSubdomain()
    {
        await using var host = await TestHost.CreateAsync();
        var provider = BasicTenant(host);
        var task = new ProvisioningTask { ProviderConfigJson = $$"""{"userId":"vic","subdomain":"{{NewSubdomain()}}"}""" };

        Assert.True((await provider.ExecuteAsync(task)).IsSuccess);
        // Running the same task twice sends the same subdomain; the tenant API answers 409 and the
        // provider puts the status name in its error.
        Assert.Equal("Failed to create domain: Conflict", (await provider.ExecuteAsync(task)).ErrorMessage);
        // A config without a subdomain, or text that is not JSON, fails validation rather than
        // throwing.
        Assert.False(await provider.ValidateConfigurationAsync("""{"userId":"vic"}"""));
        Assert.False(await provider.ValidateConfigurationAsync("not json"));
    }
}
